using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Ipc;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Updates;

namespace PelroNo.Core.Status;

/// <summary>
/// Immutable status snapshot; each change produces a new instance via with-expressions rather than
/// mutating fields.
/// </summary>
public sealed record AgentStatus
{
    /// <summary>Agent version.</summary>
    public string AgentVersion { get; init; } = "0.0.0";
    /// <summary>Configured server hostname.</summary>
    public string? Server { get; init; }
    /// <summary>Config-file validation error, otherwise null.</summary>
    public string? ConfigError { get; init; }
    /// <summary>Windows machine name.</summary>
    public string? MachineName { get; init; }
    /// <summary>True when registered in Torvedor (trusted field). False = pairing in progress.</summary>
    public bool Paired { get; init; }
    /// <summary>Lightweight connection state.</summary>
    public ConnectionState Connection { get; init; }
    /// <summary>Whether the server could be reached on the last heartbeat.</summary>
    public bool ServerReachable { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot built without setting it reports jobs as available.
    /// </summary>
    public bool JobsAvailable { get; init; } = true;
    /// <summary>Time of last successful exchange.</summary>
    public DateTimeOffset? LastContactAt { get; init; }
    /// <summary>Server reported the device as revoked; the token must be discarded.</summary>
    public bool RevokedInTorvedor { get; init; }
    /// <summary>Active pairing code (null when already paired).</summary>
    public PairingCode? PairingCode { get; init; }
    /// <summary>Activation URL (contains the code in clear text; URL token is never shown).</summary>
    public string? PairingUrl { get; init; }
    /// <summary>Device ID on the server (null when not paired).</summary>
    public string? DeviceId { get; init; }
    /// <summary>Legacy device name from protocol v2.</summary>
    public string? DeviceName { get; init; }
    /// <summary>
    /// Null when no company is known for the device.
    /// </summary>
    public string? CompanyName { get; init; }
    /// <summary>
    /// Never null; an empty list means no workstations are known.
    /// </summary>
    public IReadOnlyList<string> Workstations { get; init; } = Array.Empty<string>();
    /// <summary>Installed automatic-update channel.</summary>
    public UpdateChannel UpdateChannel { get; init; } = UpdateChannel.Stable;
    /// <summary>
    /// Has no initializer, so it takes the enum's zero value unless set.
    /// </summary>
    public UpdateMode UpdateMode { get; init; }
    /// <summary>Estado del ciclo de actualización.</summary>
    public UpdateStatus Update { get; init; }
    /// <summary>Local printers visible for administration. Jobs only use confirmed workstation printers.</summary>
    public IReadOnlyList<PrinterView> Printers { get; init; } = Array.Empty<PrinterView>();
    /// <summary>Exclusions applied in the last scan (never dispatchable in that window).</summary>
    public IReadOnlyList<SkippedPrinterView> Skipped { get; init; } = Array.Empty<SkippedPrinterView>();
    /// <summary>Time of last scan.</summary>
    public DateTimeOffset? LastScanAt { get; init; }
    /// <summary>Snapshot time.</summary>
    public DateTimeOffset GeneratedAt { get; init; }
}

/// <summary>Read-only status adapter.</summary>
public sealed class StaticAgentControl : IAgentControl
{
    /// <summary>
    /// Only assigned in the constructor; this adapter never changes its snapshot.
    /// </summary>
    private AgentStatus _status;
    public StaticAgentControl(AgentStatus status) => _status = status;
    /// <summary>
    /// Accessors discard handlers, so subscribers are never called because the status is fixed.
    /// </summary>
    public event EventHandler? StatusChanged { add { } remove { } }
    public event EventHandler<AgentLogEvent>? LogWritten { add { } remove { } }
    public event EventHandler<JobView>? JobFinished { add { } remove { } }
    /// <summary>
    /// Returns the same instance on every call.
    /// </summary>
    public AgentStatus GetStatus() => _status;
    public IReadOnlyList<AgentLogEvent> GetLogs() => Array.Empty<AgentLogEvent>();
    public IReadOnlyList<JobView> GetJobs() => Array.Empty<JobView>();
    /// <summary>
    /// Every command is refused with the same failure result, whatever the caller or frame.
    /// </summary>
    public Task<IpcCommandResult> ExecuteAsync(IpcFrame command, IpcCaller caller, CancellationToken cancellationToken = default) =>
        Task.FromResult(IpcCommandResult.Fail("failed"));
}
