using PelroNo.Core.Contract;

namespace PelroNo.Core.Connection;

/// <summary>
/// What the PC currently knows about its printers and printer list — used for the hello
/// message's printer list hash and the per-printer status.
/// </summary>
public interface IDeviceStatusProvider
{
    /// <summary>The hash of the current printer list; empty if the list has not yet been read.</summary>
    string PrintersHash { get; }

    /// <summary>The status of the currently registered printers as the server should see them.</summary>
    IReadOnlyList<PrinterStatusDto> PrinterStatuses { get; }
}
