using System.Text;
using PelroNo.Core.Agent;
using PelroNo.Core.Discovery;
using PelroNo.Core.Jobs;
using PelroNo.Pdf;
using PelroNo.Tests.Jobs;
using PelroNo.Windows;

namespace PelroNo.Tests.Windows;

public class WindowsPrintBackendTests
{
    /// <summary>The stand-in prints at 150 dpi, edge to edge: A4 and 100 x 150 mm in device pixels.</summary>
    [Theory]
    [InlineData("A4", PrinterLanguage.Pdf, 1240, 1754)]
    [InlineData("100x150", PrinterLanguage.Zpl, 591, 886)]
    public async Task Test_page_lands_on_the_sheet_where_PrintLayout_plans_it(
        string paper, PrinterLanguage language, int width, int height)
    {
        // The page is always PDF; the queue's language only switches the target to label handling
        // for ZPL.
        var pdf = TestPage.For(PrinterLanguage.Pdf, "HP", DateTimeOffset.UnixEpoch);
        var renderer = new PdfiumRenderer();
        var queue = Spool.AddPrinter();

        await new WindowsPrintBackend(renderer).PrintPdfAsync(
            new PrintTarget("id", queue, language, paper), pdf, 1, "Test page", CancellationToken.None);

        var (sheetWidth, sheetHeight, pixels) = ReadPgm(Assert.Single(Spool.Files(queue, "*.pgm")));
        Assert.Equal((width, height), (sheetWidth, sheetHeight));
        bool label = language == PrinterLanguage.Zpl;
        // A 150 dpi surface of the sheet's size, e.g. A4 210 mm / 25.4 × 150 ≈ 1240 px wide.
        var plan = PrintLayout.Plan(renderer.GetPageSizes(pdf)[0], new PrinterSurface(150, 150, width, height), label);
        var page = renderer.Render(pdf, 0, plan.Render with { Monochrome = label });
        var pageInk = Ink(page.Width, page.Height, (x, y) => page.PixelAt(x, y) != Pixel.White);
        // A value below 250 counts as ink, so near-white pixels are ignored.
        var sheetInk = Ink(width, height, (x, y) => pixels[y * width + x] < 250);
        Assert.Equal(new Box(pageInk.Left + plan.DestX, pageInk.Top + plan.DestY,
            pageInk.Right + plan.DestX, pageInk.Bottom + plan.DestY), sheetInk);
        // Label output must be pure black or white, with no grey levels.
        if (label) Assert.All(pixels, p => Assert.True(p is 0 or 255));
    }

    private readonly record struct Box(int Left, int Top, int Right, int Bottom);

    private static Box Ink(int width, int height, Func<int, int, bool> inked)
    {
        // Right starts at -1, so any inked pixel grows the box, and a box still at -1 means
        // nothing was inked.
        var box = new Box(int.MaxValue, int.MaxValue, -1, -1);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (inked(x, y))
                    box = new Box(Math.Min(box.Left, x), Math.Min(box.Top, y), Math.Max(box.Right, x), Math.Max(box.Bottom, y));
        Assert.True(box.Right >= 0, "no ink");
        return box;
    }

    private static (int Width, int Height, byte[] Pixels) ReadPgm(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The three header lines are magic, "width height" and maxval; the pixels start after them
        // and their three newlines, e.g. "P5", "1240 1754", "255" give 2 + 9 + 3 + 3 = 17.
        var header = Encoding.ASCII.GetString(bytes, 0, 32).Split('\n');
        var size = header[1].Split(' ');
        int offset = header[0].Length + header[1].Length + header[2].Length + 3;
        return (int.Parse(size[0]), int.Parse(size[1]), bytes[offset..]);
    }
}
