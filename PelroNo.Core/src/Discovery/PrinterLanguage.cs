namespace PelroNo.Core.Discovery;

/// <summary>
/// The printer model's own language, what the device publishes and the server prints by.
/// </summary>
public enum PrinterLanguage
{
    /// <summary>
    /// Also the fallback for the test page when the language is not ZPL or EPL.
    /// </summary>
    Pdf,
    Zpl,
    Epl
}
