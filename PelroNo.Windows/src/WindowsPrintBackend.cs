/*
 * Sends print jobs to the Windows spooler by two routes. Raw data goes on the queue through
 * OpenPrinter as one RAW document, with the same bytes written once per copy. For a PDF, the
 * renderer first reads the page sizes. The queue's default DEVMODE is then read and patched with
 * the job's paper, and a GDI device context is made from it; each page is planned by PrintLayout,
 * rendered to a BGRA bitmap and stretched onto that context. Each failing Win32 call that is
 * checked becomes a PrintBackendException through Win32Error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using PelroNo.Core.Jobs;
using PelroNo.Pdf;

namespace PelroNo.Windows;

/// <summary>
/// Prints through the Windows spooler: raw documents (ZPL, EPL) go to the queue as they are,
/// PDFs are rendered page by page and drawn on a printer device context.
/// </summary>
public sealed class WindowsPrintBackend : IPrintBackend
{
    /// <summary>
    /// Win32 error codes that Win32Error turns into specific PrintBackendError values; any other
    /// code becomes Other.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorNotReady = 21;
    private const int ErrorInvalidPrinterName = 1801;

    /// <summary>
    /// DM_OUT_BUFFER mode for DocumentProperties, then the GetDeviceCaps indexes for printable
    /// width and height in pixels and dots per inch on each axis, from which PrinterSurface is
    /// built.
    /// </summary>
    private const int DmOutBuffer = 2;
    private const int HorzRes = 8;
    private const int VertRes = 10;
    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;
    /// <summary>
    /// DIB_RGB_COLORS and the SRCCOPY raster operation: the bitmap's pixels are copied to the page
    /// as they are.
    /// </summary>
    private const uint DibRgbColors = 0;
    private const uint SrcCopy = 0x00CC0020;

    private readonly IPdfRenderer _renderer;

    public WindowsPrintBackend(IPdfRenderer renderer)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        _renderer = renderer;
    }

    /// <inheritdoc />
    public Task PrintRawAsync(PrintTarget printer, ReadOnlyMemory<byte> data, int copies, string documentName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(printer);
        // Task.Run keeps the blocking spooler calls off the caller's thread, and a token already
        // cancelled cancels the task before PrintRaw starts; only the queue name is used on this
        // route.
        return Task.Run(() => PrintRaw(printer.QueueName, data, copies, documentName, cancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public Task PrintPdfAsync(PrintTarget printer, ReadOnlyMemory<byte> pdf, int copies, string documentName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(printer);
        return Task.Run(() => PrintPdf(printer, pdf, copies, documentName, cancellationToken), cancellationToken);
    }

    /// <summary>One RAW document on the queue, its bytes written once per copy.</summary>
    private static void PrintRaw(string queue, ReadOnlyMemory<byte> data, int copies, string documentName, CancellationToken cancellationToken)
    {
        var printer = Open(queue);
        try
        {
            var doc = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            // Level 1 selects the DocInfo1 layout, and the RAW data type hands the bytes to the
            // printer without the driver rendering them.
            if (StartDocPrinterW(printer, 1, in doc) == 0)
            {
                throw Win32Error("StartDocPrinter", queue);
            }

            // EndDocPrinter in the finally ends the document even when a write fails or the job is
            // cancelled, and ClosePrinter in the outer finally runs even when StartDocPrinter
            // fails.
            try
            {
                // Copies are repeated writes in one document: copies 3 of a 500-byte label puts
                // 1500 bytes on the queue, while copies 0 writes nothing but still starts and ends
                // an empty document.
                for (int copy = 0; copy < copies; copy++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!WritePrinter(printer, in MemoryMarshal.GetReference(data.Span), data.Length, out int written))
                    {
                        throw Win32Error("WritePrinter", queue);
                    }

                    // A short write is not retried; it fails the job with Other.
                    if (written != data.Length)
                    {
                        throw new PrintBackendException(PrintBackendError.Other,
                            $"WritePrinter took {written} of {data.Length} bytes on printer {queue}.");
                    }
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// The PDF on a printer DC with the job's paper: every page fitted per PrintLayout, label
    /// printers in black and white, all pages once per copy.
    /// </summary>
    private void PrintPdf(PrintTarget target, ReadOnlyMemory<byte> pdf, int copies, string documentName, CancellationToken cancellationToken)
    {
        string queue = target.QueueName;
        // Page sizes are read before the queue is opened, so a PDF the renderer cannot open fails
        // as InvalidDocument without any printer call.
        var pages = Render(() => _renderer.GetPageSizes(pdf));
        var (devMode, driver) = ReadPrinter(queue);
        // The paper goes into the DEVMODE bytes before CreateDC reads them; when Parse gives null,
        // the driver's default paper stays.
        PaperSpec.Parse(target.Paper)?.ApplyTo(devMode);
        // The flag comes from the job's language and the driver name read with the DEVMODE, and it
        // steers both the layout plan and monochrome rendering.
        bool label = PrintLayout.IsLabelPrinter(target.Language, driver);

        var dc = CreateDCW("WINSPOOL", queue, null, devMode);
        if (dc == IntPtr.Zero)
        {
            throw Win32Error("CreateDC", queue);
        }

        try
        {
            // Measured on the DC made from the patched DEVMODE, so a changed paper size shows in
            // the printable pixels.
            var surface = new PrinterSurface(
                GetDeviceCaps(dc, LogPixelsX), GetDeviceCaps(dc, LogPixelsY),
                GetDeviceCaps(dc, HorzRes), GetDeviceCaps(dc, VertRes));
            var doc = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), DocName = documentName };
            if (StartDocW(dc, in doc) <= 0)
            {
                throw Win32Error("StartDoc", queue);
            }

            try
            {
                // Copies are collated and nothing is cached: 2 copies of a 3-page PDF draw pages
                // 1, 2, 3, 1, 2, 3, each planned and rendered again, six renders in all.
                for (int copy = 0; copy < copies; copy++)
                {
                    for (int index = 0; index < pages.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var plan = PrintLayout.Plan(pages[index], surface, label);
                        var page = Render(() => _renderer.Render(pdf, index, plan.Render with { Monochrome = label }));
                        DrawPage(dc, queue, plan, page);
                    }
                }
            }
            catch
            {
                // A failure or cancellation after StartDoc aborts the spooler document instead of
                // ending it; AbortDoc's own result is ignored so the first exception is the one
                // rethrown.
                AbortDoc(dc);
                throw;
            }

            // EndDoc sits outside the try, so its failure is reported without an AbortDoc.
            if (EndDoc(dc) <= 0)
            {
                throw Win32Error("EndDoc", queue);
            }
        }
        finally
        {
            // Runs after either EndDoc or AbortDoc, and also when StartDoc itself fails.
            DeleteDC(dc);
        }
    }

    /// <summary>
    /// A failure after StartPage propagates to PrintPdf, whose catch aborts the whole document.
    /// </summary>
    private static void DrawPage(IntPtr dc, string queue, PagePlan plan, RenderedPage page)
    {
        if (StartPage(dc) <= 0)
        {
            throw Win32Error("StartPage", queue);
        }

        // A negative height makes the DIB top-down, as the renderer's rows are.
        var header = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(),
            Width = page.Width,
            Height = -page.Height,
            Planes = 1,
            BitCount = 32,
        };
        // The whole bitmap is the source and GDI does the scaling: a 1200×1800 render drawn into a
        // 600×900 destination is halved on each axis.
        if (StretchDIBits(dc, plan.DestX, plan.DestY, plan.DestWidth, plan.DestHeight,
                0, 0, page.Width, page.Height, page.Bgra, in header, DibRgbColors, SrcCopy) == 0)
        {
            throw Win32Error("StretchDIBits", queue);
        }

        if (EndPage(dc) <= 0)
        {
            throw Win32Error("EndPage", queue);
        }
    }

    /// <summary>The printer's default DEVMODE and its driver's name.</summary>
    private static (byte[] DevMode, string Driver) ReadPrinter(string queue)
    {
        var printer = Open(queue);
        try
        {
            // This call passes no buffer only to learn the size PRINTER_INFO_2 needs; its false
            // result is expected and ignored.
            GetPrinterW(printer, 2, IntPtr.Zero, 0, out int needed);
            // At least one byte is allocated, so a needed size of 0 still gives a valid block and
            // the next call reports the real error.
            var info = Marshal.AllocHGlobal(Math.Max(needed, 1));
            string driver;
            try
            {
                // The strings the structure points to lie in the same block, so the driver name is
                // copied out before FreeHGlobal; with 8-byte pointers it is read at offset 32.
                if (!GetPrinterW(printer, 2, info, needed, out _))
                {
                    throw Win32Error("GetPrinter", queue);
                }

                // PRINTER_INFO_2's fifth pointer is pDriverName.
                driver = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 4 * IntPtr.Size)) ?? string.Empty;
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }

            // Mode 0 with no buffers asks for the full DEVMODE size, driver-private bytes
            // included, so the array below is large enough.
            int size = DocumentPropertiesW(IntPtr.Zero, printer, queue, null, null, 0);
            if (size <= 0)
            {
                throw Win32Error("DocumentProperties", queue);
            }

            var devMode = new byte[size];
            // DM_OUT_BUFFER fills the array with the queue's current defaults; here only a
            // negative result counts as failure, whereas the size query above also rejects 0.
            if (DocumentPropertiesW(IntPtr.Zero, printer, queue, devMode, null, DmOutBuffer) < 0)
            {
                throw Win32Error("DocumentProperties", queue);
            }

            return (devMode, driver);
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static IntPtr Open(string queue)
    {
        if (!OpenPrinterW(queue, out var printer, IntPtr.Zero))
        {
            throw Win32Error("OpenPrinter", queue);
        }

        return printer;
    }

    /// <summary>Runs a renderer call; a document it cannot open or draw is an InvalidDocument.</summary>
    private static T Render<T>(Func<T> render)
    {
        try
        {
            return render();
        }
        catch (PdfRenderException e)
        {
            // Only PdfRenderException is converted, with the original kept as inner exception; any
            // other exception from the renderer passes through unchanged.
            throw new PrintBackendException(PrintBackendError.InvalidDocument, e.Message, e);
        }
    }

    /// <summary>The last Win32 error of <paramref name="call"/> as the matching PrintBackendError.</summary>
    private static PrintBackendException Win32Error(string call, string queue)
    {
        // Read first, before another call can overwrite it: OpenPrinter failing with 1801 on queue
        // Q1 gives PrinterNotFound and "OpenPrinter failed on printer Q1: Win32 error 1801." with
        // a Win32Exception for 1801 inside.
        int code = Marshal.GetLastPInvokeError();
        var error = code switch
        {
            ErrorAccessDenied => PrintBackendError.AccessDenied,
            ErrorNotReady => PrintBackendError.PrinterOffline,
            ErrorInvalidPrinterName => PrintBackendError.PrinterNotFound,
            _ => PrintBackendError.Other,
        };
        return new PrintBackendException(error, $"{call} failed on printer {queue}: Win32 error {code}.",
            new Win32Exception(code));
    }

    /// <summary>
    /// DOC_INFO_1 for StartDocPrinter level 1; field order must match the native structure, and
    /// CharSet.Unicode passes the strings as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// DOCINFOW for StartDoc; Size must hold the marshalled size, which PrintPdf sets from
    /// Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        public string DocName;
        public string? Output;
        public string? DataType;
        public uint Type;
    }

    /// <summary>
    /// BITMAPINFOHEADER; the fields left at zero mean BI_RGB and no colour table, so at 32 bits per
    /// pixel the header alone serves as the BITMAPINFO that StretchDIBits takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    /// <summary>
    /// SetLastError on these imports is what lets Win32Error read the failing call's code.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterW(IntPtr printer, int level, IntPtr info, int size, out int needed);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentPropertiesW(IntPtr window, IntPtr printer, string deviceName,
        [Out] byte[]? devModeOutput, byte[]? devModeInput, int mode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(IntPtr printer, int level, in DocInfo1 docInfo);

    /// <summary>
    /// The in byte parameter passes the address of the span's first byte, so the buffer reaches the
    /// spooler without a managed copy.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, in byte bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDCW(string driver, string device, string? port, byte[] devMode);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr dc, int index);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocW(IntPtr dc, in DocInfo docInfo);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StretchDIBits(IntPtr dc, int xDest, int yDest, int destWidth, int destHeight,
        int xSrc, int ySrc, int srcWidth, int srcHeight, byte[] bits, in BitmapInfoHeader info, uint usage, uint rop);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int AbortDoc(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr dc);
}
