using PelroNo.Core.Discovery;

namespace PelroNo.Core.Status;

/// <summary>
/// One printer, as the operator sees it: the local queue entry joined with how Torvedor is asked
/// to treat it and whether Torvedor knows it at all.
/// </summary>
public sealed record PrinterView(
    string Id,
    string Name,
    string Port,
    string Driver,
    PrinterLanguage Language,
    bool LanguageConfirmed,
    PrinterLanguage SuggestedLanguage,
    PrinterState State,
    bool IsDefault,
    bool? UsedInTorvedor = null,
    string? Paper = null);

/// <summary>One printer the scan set aside, and why.</summary>
public sealed record SkippedPrinterView(
    string Id,
    string Name,
    string Port,
    SkipReason Reason,
    string? DuplicateOf = null);
