using PelroNo.Core.Logs;
using PelroNo.Core.Status;

namespace PelroNo.Core.Ipc;

/// <summary>
/// The service's inward surface — everything the IPC protocol is allowed to ask for.
/// </summary>
public interface IAgentControl
{
    /// <summary>Raised whenever anything a caller would render changes — the status push.</summary>
    event EventHandler? StatusChanged;

    /// <summary>Raised for every new record of the device log — the diagnostics push.</summary>
    event EventHandler<AgentLogEvent>? LogWritten;

    /// <summary>
    /// Raised when a print turns a <see cref="JobView"/> into a terminal state — per print, not
    /// per status change.
    /// </summary>
    event EventHandler<JobView>? JobFinished;

    /// <summary>The device status as the tray and the panel both show it.</summary>
    AgentStatus GetStatus();

    /// <summary>The device log for a freshly arriving client — the live tail follows via the push.</summary>
    IReadOnlyList<AgentLogEvent> GetLogs();

    /// <summary>The recent-jobs list (<c>UiKeys.NavJobs</c>).</summary>
    IReadOnlyList<JobView> GetJobs();

    /// <summary>Runs one <see cref="IpcCommands"/> command for <paramref name="caller"/>.</summary>
    Task<IpcCommandResult> ExecuteAsync(IpcFrame command, IpcCaller caller, CancellationToken cancellationToken);
}
