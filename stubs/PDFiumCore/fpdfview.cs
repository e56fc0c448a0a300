// Stands in for the PDFiumCore binding package, which is not served here: the fpdfview calls
// PelroNo.Pdf makes, bound to the native PDFium of the served bblanchon.PDFium packages.
// Used on every OS.
using System.Runtime.InteropServices;

namespace PDFiumCore;

public sealed class FpdfDocumentT
{
    public IntPtr __Instance { get; init; }
}

public sealed class FpdfPageT
{
    public IntPtr __Instance { get; init; }
}

public sealed class FpdfBitmapT
{
    public IntPtr __Instance { get; init; }
}

public static partial class fpdfview
{
    private const string Library = "pdfium";

    [LibraryImport(Library, EntryPoint = "FPDF_InitLibrary")]
    public static partial void FPDF_InitLibrary();

    public static FpdfDocumentT FPDF_LoadMemDocument(IntPtr data_buf, int size, string? password) =>
        new() { __Instance = LoadMemDocument(data_buf, size, password) };

    public static void FPDF_CloseDocument(FpdfDocumentT document) => CloseDocument(document.__Instance);

    public static int FPDF_GetPageCount(FpdfDocumentT document) => GetPageCount(document.__Instance);

    public static FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int page_index) =>
        new() { __Instance = LoadPage(document.__Instance, page_index) };

    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.__Instance);

    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.__Instance);

    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.__Instance);

    public static FpdfBitmapT FPDFBitmapCreateEx(int width, int height, int format, IntPtr first_scan, int stride) =>
        new() { __Instance = BitmapCreateEx(width, height, format, first_scan, stride) };

    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        BitmapFillRect(bitmap.__Instance, left, top, width, height, color);

    public static void FPDF_RenderPageBitmap(
        FpdfBitmapT bitmap, FpdfPageT page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags) =>
        RenderPageBitmap(bitmap.__Instance, page.__Instance, start_x, start_y, size_x, size_y, rotate, flags);

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(bitmap.__Instance);

    /// <summary>PDFium returns an unsigned long; only its low 32 bits carry the FPDF_ERR code.</summary>
    [LibraryImport(Library, EntryPoint = "FPDF_GetLastError")]
    public static partial uint FPDF_GetLastError();

    [LibraryImport(Library, EntryPoint = "FPDF_LoadMemDocument", StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr LoadMemDocument(IntPtr data_buf, int size, string? password);

    [LibraryImport(Library, EntryPoint = "FPDF_CloseDocument")]
    private static partial void CloseDocument(IntPtr document);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageCount")]
    private static partial int GetPageCount(IntPtr document);

    [LibraryImport(Library, EntryPoint = "FPDF_LoadPage")]
    private static partial IntPtr LoadPage(IntPtr document, int page_index);

    [LibraryImport(Library, EntryPoint = "FPDF_ClosePage")]
    private static partial void ClosePage(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageWidthF")]
    private static partial float GetPageWidthF(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageHeightF")]
    private static partial float GetPageHeightF(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_CreateEx")]
    private static partial IntPtr BitmapCreateEx(int width, int height, int format, IntPtr first_scan, int stride);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_FillRect")]
    private static partial int BitmapFillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [LibraryImport(Library, EntryPoint = "FPDF_RenderPageBitmap")]
    private static partial void RenderPageBitmap(
        IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_Destroy")]
    private static partial void BitmapDestroy(IntPtr bitmap);
}
