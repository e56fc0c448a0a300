namespace PelroNo.Core.Discovery;

/// <summary>
/// The PC's printer list. Read-only, does not change the PC's state.
/// </summary>
public interface IPrinterSource
{
    /// <summary>Lists the PC's local printers with the configuration details the device needs.</summary>
    Task<IReadOnlyList<PrinterInfo>> ListAsync(CancellationToken cancellationToken);
}
