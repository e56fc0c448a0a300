namespace PelroNo.Core.Discovery;

/// <summary>
/// The printer's state as the device perceives it.
/// </summary>
public enum PrinterState
{
    Online,
    Offline,
    /// <summary>
    /// A fault reported by the printer, distinct from Offline.
    /// </summary>
    Error
}
