namespace PelroNo.Core.Contract;

/// <summary>
/// The printing job's document format. PDF is output to a PDF printer, ZPL/EPL as raw data.
/// </summary>
public enum DocumentFormat
{
    Pdf,
    /// <summary>
    /// Sent to the printer as raw data, like Epl.
    /// </summary>
    Zpl,
    Epl
}
