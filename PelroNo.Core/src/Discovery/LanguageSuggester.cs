namespace PelroNo.Core.Discovery;

/// <summary>Guesses a printer's language from its driver and name: label printers speak ZPL or
/// EPL, everything else is fed PDF.</summary>
public static class LanguageSuggester
{
    /// <summary>Label printer makers and drivers; an office laser such as Epson's "EPL-6200"
    /// carries none of them.</summary>
    private static readonly string[] LabelHints = ["ZDesigner", "Zebra", "Eltron", "ZPL"];

    public static PrinterLanguage Suggest(PrinterInfo printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        string text = printer.DriverName + " " + printer.Name;
        if (!LabelHints.Any(h => text.Contains(h, StringComparison.OrdinalIgnoreCase)))
        {
            return PrinterLanguage.Pdf;
        }

        return text.Contains("EPL", StringComparison.OrdinalIgnoreCase) || text.Contains("Eltron", StringComparison.OrdinalIgnoreCase)
            ? PrinterLanguage.Epl
            : PrinterLanguage.Zpl;
    }
}
