using PelroNo.Core.Discovery;

namespace PelroNo.Core.Contract;

/// <summary>
/// Per-Drucker-Stammdaten: Id (Windows-Printer-Name), Name, Sprache,
/// bestätigte Sprache und Papier. Optionale Felder dürfen <c>null</c> sein.
/// </summary>
public sealed record PrinterConfigDto(
    string Id,
    string? Name = null,
    PrinterLanguage? Language = null,
    bool LanguageConfirmed = false,
    string? Paper = null);

/// <summary>
/// Server → Gerät: die Drucker-Liste als Antwort auf das Speichern.
/// </summary>
public sealed record PrintersPutResponse
{
    /// <summary>
    /// The null-forgiving default only silences the compiler; if the JSON has no "printers" field,
    /// this stays null, so callers must not assume a list.
    /// </summary>
    public IReadOnlyList<PrinterConfigDto> Printers { get; init; } = null!;
}
