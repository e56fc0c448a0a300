namespace PelroNo.Core.Contract;

/// <summary>The <c>type</c> values of the messages exchanged with the server over the WebSocket.</summary>
public static class MessageTypes
{
    public const string Hello = "hello";
    public const string Heartbeat = "heartbeat";
    public const string Job = "job";
    /// <summary>
    /// Result report from the device for a job it handled.
    /// </summary>
    public const string JobResult = "job.result";
    public const string PrintersRefresh = "printers.refresh";
    public const string ConfigUpdated = "config.updated";
    public const string UpdateAvailable = "update.available";
    /// <summary>
    /// Server-requested test print.
    /// </summary>
    public const string TestPrint = "test.print";
}
