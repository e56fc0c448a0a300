using System.Runtime.InteropServices;
using PDFiumCore;

namespace PelroNo.Pdf;

/// <summary>A rendered page as BGRA, top-down, <see cref="Stride"/> bytes per row.</summary>
public sealed record RenderedPage(int Width, int Height, int Stride, byte[] Bgra)
{
    /// <summary>Classifies one pixel as white, black or anything between.</summary>
    public Pixel PixelAt(int x, int y)
    {
        // Assumes 4 bytes per pixel and rows laid out at Stride; x and y are not range-checked
        // here.
        int offset = y * Stride + x * 4;
        byte blue = Bgra[offset];
        byte green = Bgra[offset + 1];
        byte red = Bgra[offset + 2];

        // White allows up to 5 below full on every channel.
        if (blue >= 250 && green >= 250 && red >= 250)
            return Pixel.White;
        // Any channel above 5 makes the pixel neither black nor white, so a pixel counts as black
        // only when all three channels are 5 or below.
        if (blue > 5 || green > 5 || red > 5)
            return Pixel.Other;
        return Pixel.Black;
    }
}

/// <summary>A PDF that cannot be opened or rendered.</summary>
public sealed class PdfRenderException : Exception
{
    public PdfRenderException()
    { }

    public PdfRenderException(string message) : base(message)
    { }

    public PdfRenderException(string message, Exception inner) : base(message, inner)
    { }
}

/// <summary>
/// Draws PDF pages with PDFium.
/// </summary>
public sealed class PdfiumRenderer : IPdfRenderer
{
    /// <summary>Annotations paint — forms and form-field highlight are part of a print.</summary>
    private const int FlagAnnotations = 0x0001;

    /// <summary>PDFium's rendering for printing.</summary>
    private const int FlagPrinting = 0x0800;

    /// <summary>
    /// PDFium's anti-aliasing, off for monochrome output: grey edges would only be snapped
    /// to black or white afterwards.
    /// </summary>
    private const int FlagNoSmoothText = 0x1000;
    private const int FlagNoSmoothImage = 0x2000;
    private const int FlagNoSmoothPath = 0x4000;

    /// <summary>Bgra.</summary>
    private const int FormatBgra = 4;

    /// <summary>A luma darker than this is ink.</summary>
    private const byte InkThreshold = 160;

    private static readonly Lock Gate = new();
    private static bool _initialized;

    /// <inheritdoc />
    public IReadOnlyList<PageSize> GetPageSizes(ReadOnlyMemory<byte> pdf)
    {
        // PDFium is single-threaded, so reading sizes takes the same lock as rendering.
        lock (Gate)
            return WithDocument(pdf, document =>
            {
                int pages = fpdfview.FPDF_GetPageCount(document);
                var sizes = new List<PageSize>(pages);
                for (int index = 0; index < pages; index++)
                {
                    FpdfPageT page = fpdfview.FPDF_LoadPage(document, index);
                    // A page that fails to load aborts the whole size list rather than being
                    // skipped.
                    if (page is null || page.__Instance == IntPtr.Zero)
                        throw Error("FPDF_LoadPage");
                    try
                    {
                        sizes.Add(new PageSize(
                            fpdfview.FPDF_GetPageWidthF(page),
                            fpdfview.FPDF_GetPageHeightF(page)));
                    }
                    finally
                    {
                        fpdfview.FPDF_ClosePage(page);
                    }
                }

                return sizes;
            });
    }

    /// <inheritdoc />
    public RenderedPage Render(ReadOnlyMemory<byte> pdf, int pageIndex, PageRender render)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(render.Width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(render.Height);

        // Every PDFium call, including the one-time library start, runs under this lock.
        lock (Gate) // PDFium is single-threaded
            return WithDocument(pdf, document =>
            {
                int pages = fpdfview.FPDF_GetPageCount(document);
                // The page index is checked only after the document has opened, because the page
                // count is known only then.
                ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
                ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, pages);

                FpdfPageT page = fpdfview.FPDF_LoadPage(document, pageIndex);
                if (page is null || page.__Instance == IntPtr.Zero)
                    throw Error("FPDF_LoadPage");
                try
                {
                    return Draw(page, render);
                }
                finally
                {
                    fpdfview.FPDF_ClosePage(page);
                }
            });
    }

    private static RenderedPage Draw(FpdfPageT page, PageRender render)
    {
        // The stride has no padding: 4 bytes per pixel times the width. A width of 100 gives 400
        // bytes per row.
        int stride = render.Width * FormatBgra;
        var bgra = new byte[stride * render.Height];

        GCHandle pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            FpdfBitmapT bitmap = fpdfview.FPDFBitmapCreateEx(
                render.Width, render.Height, FormatBgra, pin.AddrOfPinnedObject(), stride);
            if (bitmap is null || bitmap.__Instance == IntPtr.Zero)
                throw Error("FPDFBitmapCreateEx");

            try
            {
                // White before anything paints: an unfilled bitmap is transparent (all-zero),
                // and monochrome conversion reads unpainted area as ink.
                fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, render.Width, render.Height, 0xFFFFFFFFu);

                int flags = FlagAnnotations | FlagPrinting;
                if (render.Monochrome)
                    flags |= FlagNoSmoothText | FlagNoSmoothImage | FlagNoSmoothPath;

                fpdfview.FPDF_RenderPageBitmap(
                    bitmap, page, 0, 0, render.Width, render.Height, render.Rotation & 3, flags);
            }
            finally
            {
                // The bitmap is destroyed before the pin is released, since it points into the
                // pinned array.
                fpdfview.FPDFBitmapDestroy(bitmap);
            }
        }
        finally
        {
            pin.Free();
        }

        if (render.Monochrome)
            Threshold(bgra); // PDFium's grayscale path can emit antialiased mid-grey; a printer cannot

        return new RenderedPage(render.Width, render.Height, stride, bgra);
    }

    /// <summary>Snaps antialiased mid-grey to pure black or pure white.</summary>
    private static void Threshold(byte[] bgra)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            // Integer luma with weights 29, 150 and 77 for blue, green and red, summing to 256 so
            // the shift by 8 keeps it in 0–255. Mid-grey 128,128,128 gives 128 and turns black;
            // 200,200,200 gives 200 and turns white.
            byte luma = (byte)((bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8);
            byte value = luma < InkThreshold ? (byte)0x00 : (byte)0xFF;
            bgra[i] = value;
            bgra[i + 1] = value;
            bgra[i + 2] = value;
            // Alpha is forced opaque so every pixel ends as pure black or pure white.
            bgra[i + 3] = 0xFF;
        }
    }

    private static T WithDocument<T>(ReadOnlyMemory<byte> pdf, Func<FpdfDocumentT, T> use)
    {
        EnsureLibrary();

        if (pdf.IsEmpty)
            throw new PdfRenderException("PDFium cannot open an empty file.");

        // Pin a private copy: FPDF_LoadMemDocument may keep the bytes for the document's whole
        // lifetime, and a borrowed pooled buffer must stay ours until it is closed.
        byte[] bytes = pdf.ToArray();
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            FpdfDocumentT document = fpdfview.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, null);
            if (document is null || document.__Instance == IntPtr.Zero)
                throw Error("FPDF_LoadMemDocument");
            try
            {
                return use(document);
            }
            finally
            {
                // The document is closed before the pin is released, because PDFium may still read
                // the bytes until then.
                fpdfview.FPDF_CloseDocument(document);
            }
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// This is not thread-safe by itself and relies on every caller holding Gate.
    /// </summary>
    private static void EnsureLibrary()
    {
        if (!_initialized)
        {
            fpdfview.FPDF_InitLibrary();
            _initialized = true;
        }
    }

    private static PdfRenderException Error(string call)
    {
        ulong code = fpdfview.FPDF_GetLastError();
        // Codes 1 to 6 are PDFium's FPDF_ERR values; any other code is reported by its number.
        string reason = code switch
        {
            1 => "unknown error",
            2 => "file not found or could not be opened",
            3 => "not a PDF or damaged",
            4 => "password protected",
            5 => "unsupported security scheme",
            6 => "page not found or content error",
            _ => "error " + code,
        };
        return new PdfRenderException($"PDFium {call} failed: {reason}.");
    }
}
