namespace PelroNo.Core.Ipc;

/// <summary>
/// The command names a UI may send — the UI↔service protocol's command axis. These are the IPC
/// protocol itself, so the spelling lives in exactly one place: the transport and its tests can
/// never disagree about a name.
/// <list type="bullet">
///   <item><description><see cref="RefreshPrinters"/>, <see cref="TestPrint"/> — printer actions</description></item>
///   <item><description><see cref="Unpair"/>, <see cref="NewCode"/> — connection actions</description></item>
///   <item><description><see cref="CheckUpdates"/>, <see cref="InstallUpdate"/> — updates</description></item>
///   <item><description><see cref="GetLogs"/>, <see cref="GetJobs"/> — diagnostics</description></item>
/// </list>
/// </summary>
public static class IpcCommands
{
    /// <summary>Re-reads the printer list now (status page printer actions).</summary>
    public const string RefreshPrinters = "refresh_printers";

    /// <summary>Prints a test page on one printer (status page printer actions).</summary>
    public const string TestPrint = "test_print";

    /// <summary>Re-pair: a new code is requested.</summary>
    public const string NewCode = "new_code";

    /// <summary>Unpair: the device is disconnected from the server.</summary>
    public const string Unpair = "unpair";

    /// <summary>
    /// Asks the feed for the channel's newest release.
    /// </summary>
    public const string CheckUpdates = "check_updates";
    /// <summary>
    /// Starts installing the update found by the check.
    /// </summary>
    public const string InstallUpdate = "install_update";

    /// <summary>The device log records.</summary>
    public const string GetLogs = "get_logs";

    /// <summary>The recent-jobs list.</summary>
    public const string GetJobs = "get_jobs";
}
