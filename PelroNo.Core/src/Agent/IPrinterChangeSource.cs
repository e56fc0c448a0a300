namespace PelroNo.Core.Agent;

/// <summary>
/// Printer list changed event: new printer, one leaving, preferred printer changed.
/// The event schedules a scan, so the agent does not need to scan the printers with a timer.
/// </summary>
public interface IPrinterChangeSource
{
    /// <summary>Raised when the PC's printer list changes.</summary>
    event EventHandler PrintersChanged;
}
