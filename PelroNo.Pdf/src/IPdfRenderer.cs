namespace PelroNo.Pdf;

/// <summary>
/// Renders PDF pages to pixels.
/// </summary>
public interface IPdfRenderer
{
    /// <summary>
    /// PDF page dimensions in "user space" points (1/72 inch), in page order.
    /// </summary>
    IReadOnlyList<PageSize> GetPageSizes(ReadOnlyMemory<byte> pdf);

    /// <summary>
    /// Renders page `pageIndex` (0-based) at the given pixel dimensions and rotation.
    /// </summary>
    RenderedPage Render(ReadOnlyMemory<byte> pdf, int pageIndex, PageRender render);
}
