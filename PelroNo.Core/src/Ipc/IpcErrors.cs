namespace PelroNo.Core.Ipc;

/// <summary>
/// Reserved command error codes. Raw server detail (a server error string, a connection error)
/// is never the reply.
/// </summary>
public static class IpcErrors
{
    /// <summary>
    /// Sent back when a non-administrator caller sends a command that requires administrator
    /// rights.
    /// </summary>
    public const string AdminRequired = "admin_required";
    public const string UnknownCommand = "unknown_command";
    public const string UnknownPrinter = "unknown_printer";
    /// <summary>
    /// Sent back for a command that needs the device to be paired.
    /// </summary>
    public const string NotPaired = "not_paired";
    public const string ServiceUnavailable = "service_unavailable";
    /// <summary>
    /// A generic failure code, used so that raw server detail is never returned to the caller.
    /// </summary>
    public const string Failed = "failed";
}
