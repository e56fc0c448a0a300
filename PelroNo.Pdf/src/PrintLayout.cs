using PelroNo.Core.Discovery;

namespace PelroNo.Pdf;

/// <summary>Where a page lands on the printer's printable area.</summary>
/// <param name="Rotation">
/// 0 = portrait orientation, 1 = the page is rotated 90°.
/// </param>
public sealed record PageLayout(int Width, int Height, int OffsetX, int OffsetY, int Rotation);

/// <summary>
/// One page's full output decision: how it's rendered and where it lands on the page.
/// The <paramref name="DestX"/>/<paramref name="DestY"/>/<paramref name="DestWidth"/>/<paramref
/// name="DestHeight"/> rectangle is in the printer's device pixels.
/// </summary>
public sealed record PagePlan(
    PageRender Render,
    int DestX, int DestY, int DestWidth, int DestHeight);

/// <summary>
/// The print-side layout math. Page sizes are PDF "user space" points (1/72 inch);
/// printer sizes are the printable area in printer device pixels, with `dpiX`/`dpiY` the
/// printer's own resolution.
/// </summary>
public static class PrintLayout
{
    /// <summary>
    /// Points are 1/72 inch, so points divided by this and multiplied by dpi give device pixels.
    /// </summary>
    private const double PointsPerInch = 72.0;

    /// <summary>
    /// Picks Fit-Page's orientation: whichever of portrait/landscape letterboxes into the
    /// printable area more tightly, keeping the source page's full aspect ratio. `enlarge`
    /// (labels) allows upscaling past 100%; documents stay at most 1:1 physical size.
    /// </summary>
    public static PageLayout Fit(double widthPt, double heightPt, PrinterSurface surface, bool enlarge = false)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(surface.DpiX);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(surface.DpiY);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(surface.PrintableWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(surface.PrintableHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widthPt);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(heightPt);

        // Portrait is always placed first and is the fallback when rotating gains nothing.
        var (layout, scale) = Place(widthPt, heightPt, surface, 0, enlarge);
        // Rotating is only tried when the page's orientation does not match the
        // printable area's own.
        var portraitMatches = heightPt >= widthPt;
        // Orientation is compared in inches, not pixels, so a printer whose dpiX differs from dpiY
        // still gets the right answer.
        var printableTaller = surface.PrintableHeight / (double)surface.DpiY
            >= surface.PrintableWidth / (double)surface.DpiX;
        if (portraitMatches == printableTaller)
        {
            return layout;
        }

        var (rotated, rotatedScale) = Place(heightPt, widthPt, surface, 1, enlarge);
        // The 1e-9 margin keeps portrait when both orientations reach the same scale, so rounding
        // noise alone never rotates a page.
        return rotatedScale > scale + 1e-9 ? rotated : layout;
    }

    /// <summary>
    /// The full output decision for one page: render dimensions plus where they land. Labels
    /// render at exactly their placed size. Documents cap the render's own dpi at
    /// `maxRenderDpi`.
    /// </summary>
    public static PagePlan Plan(PageSize page, PrinterSurface surface, bool label, int maxRenderDpi = 300)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRenderDpi);
        var layout = Fit(page.WidthPt, page.HeightPt, surface, label);
        // A 600x600 dpi printer with the 300 cap gives factor 0.5, so a 4800x6600 placement
        // renders at 2400x3300 and is stretched back into the destination rectangle.
        var factor = label ? 1.0 : Math.Min(1.0, maxRenderDpi / (double)Math.Max(surface.DpiX, surface.DpiY));
        var render = new PageRender(
            Width: Math.Max(1, (int)Math.Round(layout.Width * factor)),
            Height: Math.Max(1, (int)Math.Round(layout.Height * factor)),
            Rotation: layout.Rotation,
            Exact: label);
        // The destination keeps the full placed size even when the render itself is smaller.
        return new PagePlan(render, layout.OffsetX, layout.OffsetY, layout.Width, layout.Height);
    }

    /// <summary>
    /// Whether the printer takes labels: its own language, or failing that the language
    /// suggested from its driver name, is a label language.
    /// </summary>
    public static bool IsLabelPrinter(PrinterLanguage language, string driverName) =>
        (language is PrinterLanguage.Zpl or PrinterLanguage.Epl)
        || (LanguageSuggester.Suggest(new PrinterInfo(
            Name: string.Empty,
            PortName: string.Empty,
            DriverName: driverName ?? string.Empty)) is PrinterLanguage.Zpl or PrinterLanguage.Epl);

    /// <summary>Places `page` once in `rotation`'s orientation; returns the chosen scale too.</summary>
    private static (PageLayout Layout, double Scale) Place(
        double widthPt, double heightPt, PrinterSurface surface, int rotation, bool enlarge)
    {
        var pixelWidth = widthPt / PointsPerInch * surface.DpiX;
        var pixelHeight = heightPt / PointsPerInch * surface.DpiY;
        // Example: Letter, 612x792 pt at 300 dpi, is 2550x3300 px; on a 2400x3200 area the scale
        // is min(0.941, 0.970) = 0.941.
        var scale = Math.Min(
            surface.PrintableWidth / pixelWidth,
            surface.PrintableHeight / pixelHeight);
        // Documents stop at 1:1 physical size.
        var appliedScale = enlarge ? scale : Math.Min(1.0, scale);
        // The clamp keeps rounding from overshooting the printable area by a pixel and keeps a
        // tiny page at least 1 pixel wide.
        var width = Math.Clamp(
            (int)Math.Round(pixelWidth * appliedScale),
            1,
            surface.PrintableWidth);
        var height = Math.Clamp(
            (int)Math.Round(pixelHeight * appliedScale),
            1,
            surface.PrintableHeight);

        return (new PageLayout(
            Width: width,
            Height: height,
            OffsetX: (surface.PrintableWidth - width) / 2,
            OffsetY: (surface.PrintableHeight - height) / 2,
            Rotation: rotation), appliedScale);
    }
}
