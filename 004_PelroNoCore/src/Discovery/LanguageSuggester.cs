namespace PelroNo.Core.Discovery;

/// <summary>Guesses a printer's language from its driver and name: label printers speak ZPL or
/// EPL, everything else is fed PDF.</summary>
public static class LanguageSuggester
{
    private static readonly string[] ZplHints = ["ZPL", "ZDesigner", "Zebra"];

    public static PrinterLanguage Suggest(PrinterInfo printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        string text = printer.DriverName + " " + printer.Name;
        if (text.Contains("EPL", StringComparison.OrdinalIgnoreCase))
        {
            return PrinterLanguage.Epl;
        }

        return ZplHints.Any(h => text.Contains(h, StringComparison.OrdinalIgnoreCase))
            ? PrinterLanguage.Zpl
            : PrinterLanguage.Pdf;
    }
}
