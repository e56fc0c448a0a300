namespace PelroNo.Core.Jobs;

/// <summary>
/// How a printing job is handed to a printer.
/// </summary>
public interface IPrintBackend
{
    /// <summary>Prints a PDF document on the printer.</summary>
    Task PrintPdfAsync(PrintTarget printer, ReadOnlyMemory<byte> pdf, int copies, string documentName, CancellationToken cancellationToken);

    /// <summary>
    /// Sends the document as-is to the printer as raw data.
    /// </summary>
    Task PrintRawAsync(PrintTarget printer, ReadOnlyMemory<byte> data, int copies, string documentName, CancellationToken cancellationToken);
}
