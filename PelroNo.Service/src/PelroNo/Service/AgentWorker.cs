/*
 * Runs the device agent's runtime inside a hosted background service. It first routes agent
 * events, log-quota refusals and connection-state changes into logging and starts the printer
 * watcher. It then launches the IPC pipe server, update checker and update installer as concurrent
 * tasks, while the agent itself runs under a restart loop until the stop token fires. The
 * checker's Changed event wakes the installer, and the installer reads the checker's Status
 * through a delegate. Only after the restart loop and all three tasks end is the file log
 * disposed.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroNo.Core.Logs;
using PelroNo.Core.Agent;
using PelroNo.Core.Ipc;
using PelroNo.Core.Status;
using PelroNo.Core.Updates;
using PelroNo.Windows;

namespace PelroNo.Service;

/// <summary>Runs the agent and the IPC pipe inside the Windows service.</summary>
internal sealed partial class AgentWorker(
    ILogger<AgentWorker> logger,
    DeviceAgent agent,
    AgentController controller,
    PelroNo.Core.Connection.DeviceConnection connection,
    EventLog events,
    LogShipper shipper,
    DailyFileLog fileLog,
    UpdateChecker updates,
    UpdateInstaller installer,
    WmiPrinterSource printers) : BackgroundService
{
    /// <summary>Same identity on every machine and in every script.</summary>
    public const string ServiceName = "PelroNo";

    private readonly ILogger<AgentWorker> _logger = logger;
    private readonly DeviceAgent _agent = agent;
    private readonly AgentController _controller = controller;
    private readonly PelroNo.Core.Connection.DeviceConnection _connection = connection;
    private readonly EventLog _events = events;
    private readonly LogShipper _shipper = shipper;
    private readonly DailyFileLog _fileLog = fileLog;
    private readonly UpdateChecker _updates = updates;
    private readonly UpdateInstaller _installer = installer;
    private readonly WmiPrinterSource _printers = printers;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Every event reaches the file log; Warning and Error also reach the OS log.
        _events.Written += (_, e) =>
        {
            // The file write comes before the mapping; any level other than Warning or Error is
            // logged as Information.
            _fileLog.Write(e);
            LogEvent(_logger, e.Level switch
            {
                PelroNo.Core.Logs.EventLevel.Warning => LogLevel.Warning,
                PelroNo.Core.Logs.EventLevel.Error => LogLevel.Error,
                _ => LogLevel.Information,
            }, e.Code, e.Message, e.Details);
        };
        // This write passes back through the Written handler above, so the quota refusal lands in
        // the file log too.
        _shipper.QuotaExceeded += (_, _) => _events.Write("LOG-001", null, "Torvedor answered device_log_quota_exceeded.");
        _connection.StateChanged += (_, state) => LogState(_logger, state);

        try
        {
            // Only WMI and access exceptions are caught here; any other exception leaves
            // ExecuteAsync before the pipe starts.
            _printers.StartWatching();
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException)
        {
            // Not every Windows edition ships WMI; the periodic scan still runs.
            LogWatchFailed(_logger, ex.Message);
        }

        LogStarted(_logger);

        // Not awaited, so the pipe serves clients while the remaining startup and the agent run.
        Task ipcTask = new IpcServer(WindowsPipe.CreateListener("PelroNo.Agent.v1"), _controller)
            .RunAsync(stoppingToken);
        _installer.ApplyLastResult(Path.Combine(AgentPaths.Logs, "update-result.txt"));

        _updates.Changed += (_, _) => _installer.Wake();
        // Delegates rather than values are passed, so each loop can read the channel and status
        // again instead of using a startup snapshot.
        Task updateTask = _updates.RunAsync(() => _controller.CurrentChannel, stoppingToken);
        Task installTask = _installer.RunAsync(() => _updates.Status, stoppingToken);
        // SuppressThrowing lets a faulted or cancelled restart loop fall through to the shutdown
        // steps below instead of throwing.
        await AgentRestartLoop.RunAsync(
                _agent.RunAsync,
                (ex, delay) => LogAgentFault(_logger, ex, delay),
                TimeProvider.System,
                stoppingToken)
            .ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        // Suppressed faults here also keep a failed task from skipping the file log disposal.
        await Task.WhenAll(ipcTask, updateTask, installTask).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _fileLog.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "PelroNo service started.")]
    private static partial void LogStarted(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "The agent loop failed; it starts again in {Delay}.")]
    private static partial void LogAgentFault(ILogger logger, Exception ex, TimeSpan delay);

    /// <summary>
    /// No Level is fixed, so the level argument sets it on each call.
    /// </summary>
    [LoggerMessage(Message = "{Code}: {Message} {Details}")]
    private static partial void LogEvent(ILogger logger, LogLevel level, string code, string message, string? details);

    [LoggerMessage(Level = LogLevel.Information, Message = "Connection state: {State}.")]
    private static partial void LogState(ILogger logger, PelroNo.Core.Connection.ConnectionState state);

    [LoggerMessage(Level = LogLevel.Warning, Message = "WMI printer change events are not available: {Reason}. The 60 s scan still runs.")]
    private static partial void LogWatchFailed(ILogger logger, string reason);
}
