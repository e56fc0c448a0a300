namespace PelroNo.Core.Discovery;

/// <summary>
/// A printer as reported by Windows print spooler APIs.
/// </summary>
/// <param name="Name">Printer name (EnumPrinters PRINTER_INFO_2 pPrinterName).</param>
/// <param name="PortName">Port the printer is attached to (pPortName).</param>
/// <param name="DriverName">Driver model name (pDriverName).</param>
/// <param name="Attributes">Raw PRINTER_ATTRIBUTE_* bitmask (Attributes).</param>
/// <param name="IsDefault">Whether this is the Windows default printer.</param>
/// <param name="WorkOffline">Whether the printer is paused/offline (WorkOffline).</param>
/// <param name="PrinterStatus">
/// Raw Status value (PRINTER_INFO_2 Status, PRINTER_STATUS_*), or null when unavailable. NOT a reliable
/// online indicator by itself; use <see cref="DetectedErrorState"/> for "what's wrong".
/// </param>
/// <param name="DetectedErrorState">
/// Raw DetectedErrorState value (PRINTER_STATUS_* bits), or null when unavailable. THIS is the
/// accurate live-status field: most network (TCP/IP & webservices) queues have Status == 0
/// (READY) as a constant unless the driver opens a bidi channel. Non-zero bits = offline,
/// error, paper out, door open, etc.
/// </param>
/// <param name="SessionOnly">
/// True when the printer is a per-session redirection (TERMINAL_SERVER_PRINTER) — a Remote
/// Desktop / RemoteApp client mapping served only from this user logon's session object
/// (reported when scanning the interactive session; brokered session VMs have their own
/// private session). Machine-wide identity comparisons MUST NOT reconcile against these:
/// matching one would return the Universal Print cloud path or COM port of some other
/// user's machine. Redirected printers targeting the SERVICE session (session-0 service
/// polling) are excluded from this set entirely — that's the one session category that isn't
/// an end-user machine. Does not affect <see cref="Attributes"/>.
/// </param>
public sealed record PrinterInfo(
    string Name,
    string PortName,
    string DriverName,
    uint Attributes = 0,
    bool IsDefault = false,
    bool WorkOffline = false,
    int? PrinterStatus = null,
    int? DetectedErrorState = null,
    bool SessionOnly = false)
{
    /// <summary>
    /// Single bit of the raw attribute mask; other PRINTER_ATTRIBUTE_* bits are ignored here, so a
    /// printer carrying this bit counts as fax regardless of its other flags.
    /// </summary>
    public const uint FaxAttribute = 0x00004000; // PRINTER_ATTRIBUTE_FAX — Microsoft Print to PDF, Fax, Send To OneNote, etc.
    /// <summary>
    /// Any overlap with the fax bit makes this true; with the default Attributes of 0 it is always
    /// false, so a record built without attributes is never treated as fax.
    /// </summary>
    public bool IsFax => (Attributes & FaxAttribute) != 0;
}
