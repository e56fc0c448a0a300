using PelroNo.Core.Agent;
using PelroNo.Core.Discovery;
using PelroNo.Pdf;

namespace PelroNo.Tests.Pdf;

public class PdfTests
{
    /// <summary>
    /// A fixed date keeps the test page the same on every run.
    /// </summary>
    private static readonly byte[] TestPdf = TestPage.For(PrinterLanguage.Pdf, "HP", DateTimeOffset.UnixEpoch);

    [Fact]
    public void Renderer_reads_the_page_size_in_points() =>
        Assert.Equal([new PageSize(595, 842)], new PdfiumRenderer().GetPageSizes(TestPdf));

    [Fact]
    public void Monochrome_render_has_black_ink_on_the_text_line_only()
    {
        // One pixel a point: the line's baseline is 72 pt below the top, starting 72 pt in.
        var page = new PdfiumRenderer().Render(TestPdf, 0, new PageRender(595, 842, 0, Monochrome: true));
        var pixels = from y in Enumerable.Range(0, 842) from x in Enumerable.Range(0, 595)
                     select (x, y, pixel: page.PixelAt(x, y));
        var ink = pixels.Where(p => p.pixel != Pixel.White).ToList();
        Assert.NotEmpty(ink);
        Assert.All(ink, p => Assert.True(
            p.pixel == Pixel.Black && p.x >= 70 && p.y is >= 55 and <= 76, $"{p} is not ink of the line"));
    }

    [Fact]
    public void Document_is_fitted_and_rendered_at_most_300_dpi()
    {
        // Letter on a 600 dpi printer with an 8 x 10.667 in area: scaled by 0.941, centred.
        var plan = PrintLayout.Plan(new PageSize(612, 792), new PrinterSurface(600, 600, 4800, 6400), label: false);
        // Scale is min(4800/5100, 6400/6600) = 0.941, giving 4800 x 6212 device pixels, and (6400
        // - 6212) / 2 = 94 centres it. The render is half that, 2400 x 3106, which is 300 dpi.
        Assert.Equal(new PagePlan(new PageRender(2400, 3106, 0), 0, 94, 4800, 6212), plan);
    }

    [Fact]
    public void Label_is_turned_and_enlarged_to_fill_the_printable_area()
    {
        // A 1 x 2 in page on a 4 x 2 in label at 203 dpi.
        var plan = PrintLayout.Plan(new PageSize(72, 144), new PrinterSurface(203, 203, 812, 406), label: true);
        // Turned once, the 2 x 1 in page becomes 812 x 406 dots and fills the 4 x 2 in label
        // exactly.
        Assert.Equal(new PagePlan(new PageRender(812, 406, 1, Exact: true), 0, 0, 812, 406), plan);
    }

    [Theory]
    [InlineData(" a4 ", 2100, 2970, 9)]
    [InlineData("A6", 1050, 1480, 70)]
    [InlineData("100X50.04", 1000, 500, 256)]
    public void Paper_is_parsed_from_a_name_or_millimetres(string paper, int width, int length, short code) =>
        Assert.Equal(new PaperSpec(width, length, code), PaperSpec.Parse(paper));

    [Theory]
    [InlineData(null)]
    [InlineData("letter")]
    [InlineData("210,5x297")]
    [InlineData("0x297")]
    public void Paper_parse_rejects_anything_else(string? paper) => Assert.Null(PaperSpec.Parse(paper));

    [Fact]
    public void Paper_is_stamped_onto_a_devmode_keeping_its_other_fields()
    {
        var devMode = new byte[220];
        // A field bit set beforehand must survive the stamp.
        devMode[72] = 0x40;
        Assert.True(new PaperSpec(1000, 500, 256).ApplyTo(devMode));
        // dmFields gains the four paper bits; landscape, DMPAPER_USER, length then width.
        Assert.Equal<byte>([0x4F, 0, 0, 0, 2, 0, 0, 1, 0xF4, 1, 0xE8, 3], devMode[72..84]);
        // An 83-byte buffer ends before the width's last byte, so nothing is stamped and it
        // returns false.
        Assert.False(new PaperSpec(1000, 500, 256).ApplyTo(new byte[83]));
    }
}
