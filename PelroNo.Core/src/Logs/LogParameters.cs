namespace PelroNo.Core.Logs;

/// <summary>The keys for the parameters of the device event log entry (<c>printer</c>, <c>format</c>, <c>language</c>).</summary>
public static class LogParameters
{
    /// <summary>Printer's name on the screen and server side — <i>never</i> a Windows queue name or language family.</summary>
    public const string Printer = "printer";

    /// <summary>The file type of the printing job's document (for the printer): pdf, zpl, epl — <i>never</i> the printer's language.</summary>
    public const string Format = "format";

    /// <summary>The printer model's language (pdf, zpl, epl).</summary>
    public const string Language = "language";
}
