namespace PelroNo.Core.Discovery;

/// <summary>Maps printer status signals to the server <c>printer_state</c>: Offline →
/// workOffline or PrinterStatus 7 (Offline) or DetectedErrorState 9 (Offline); Error →
/// DetectedErrorState 4/6/7/8/10/11 or PrinterStatus 6 (Stopped); otherwise Online. No flags, no
/// network and no service access — like <see cref="PrinterScanner"/>.</summary>
public static class PrinterStatusMapper
{
    // Status values that select Offline or Error.
    private const int PrinterStatusStopped = 6;
    private const int PrinterStatusOffline = 7;
    private const int ErrorStateOffline = 9;

    /// <summary>DetectedErrorState values mapped to Error.</summary>
    private static readonly HashSet<int> ErrorStates = [4, 6, 7, 8, 10, 11];

    /// <summary>Maps the printer's raw status to <see cref="PrinterState.Offline"/>, Error or Online,
    /// in that order of precedence.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="printer"/> is <see langword="null"/>.</exception>
    public static PrinterState Map(PrinterInfo printer)
    {
        ArgumentNullException.ThrowIfNull(printer);

        // Offline is checked first, so a printer that is both offline and stopped reports Offline,
        // not Error.
        if (printer.WorkOffline || printer.PrinterStatus == PrinterStatusOffline
            || printer.DetectedErrorState == ErrorStateOffline)
        {
            return PrinterState.Offline;
        }

        // A null DetectedErrorState never selects Error; only PrinterStatus 6 can then do so.
        if (printer.PrinterStatus == PrinterStatusStopped
            || (printer.DetectedErrorState is { } error && ErrorStates.Contains(error)))
        {
            return PrinterState.Error;
        }

        return PrinterState.Online;
    }
}
