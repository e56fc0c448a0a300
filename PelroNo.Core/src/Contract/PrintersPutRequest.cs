using PelroNo.Core.Discovery;

namespace PelroNo.Core.Contract;

public sealed record PrinterDto(
    string Id,
    string Name,
    string Port,
    string Driver,
    PrinterLanguage SuggestedLanguage,
    PrinterState Status,
    bool IsDefault,
    bool SessionOnly,
    bool ManuallyAdded);

public sealed record SkippedPrinterDto(
    string Id,
    string Name,
    string Port,
    string Driver,
    SkipReason Reason,
    string? DuplicateOf = null);

public sealed record PrintersPutRequest(
    string PrintersHash,
    IReadOnlyList<PrinterDto> Printers,
    IReadOnlyList<SkippedPrinterDto> Skipped)
{
    public const int MaxSkipped = 200;
    public const int MaxPrinters = 200;
    public const int MaxTextLength = 255;
    public const int MaxIdLength = 128;

    /// <summary>
    /// Entries beyond 200 printers or 200 skipped are dropped, in scan order, and the hash is the
    /// scan's own, not recomputed over the capped list.
    /// </summary>
    public static PrintersPutRequest FromScan(PrinterScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);

        IReadOnlyList<PrinterDto> printers = [.. scan.Registered.Take(MaxPrinters).Select(p => new PrinterDto(
            Cut(p.Id, MaxIdLength),
            Cut(p.Info.Name, MaxTextLength),
            Cut(p.Info.PortName, MaxTextLength),
            Cut(p.Info.DriverName, MaxTextLength),
            p.SuggestedLanguage,
            p.State,
            p.Info.IsDefault,
            p.Info.SessionOnly,
            p.ManuallyAdded))];

        IReadOnlyList<SkippedPrinterDto> skipped = [.. scan.Skipped.Take(MaxSkipped).Select(s => new SkippedPrinterDto(
            Cut(s.Id, MaxIdLength),
            Cut(s.Info.Name, MaxTextLength),
            Cut(s.Info.PortName, MaxTextLength),
            Cut(s.Info.DriverName, MaxTextLength),
            s.Reason,
            s.DuplicateOf is null ? null : Cut(s.DuplicateOf, MaxIdLength)))];

        return new PrintersPutRequest(scan.ListHash, printers, skipped);
    }

    /// <summary>
    /// Null becomes an empty string; with max 255, a 300-char name is cut to 255 chars, or 254 when
    /// char 255 is a high surrogate.
    /// </summary>
    private static string Cut(string? text, int max)
    {
        if (text is null || text.Length <= max)
        {
            return text ?? string.Empty;
        }

        // Don't strand a high surrogate if a character outside the basic
        // plane straddles the cut.
        if (char.IsHighSurrogate(text[max - 1]))
        {
            return text[..(max - 1)];
        }

        return text[..max];
    }
}
