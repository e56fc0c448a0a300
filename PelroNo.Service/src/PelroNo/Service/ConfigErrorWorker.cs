using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroNo.Core.Ipc;
using PelroNo.Core.Status;
using PelroNo.Windows;

namespace PelroNo.Service;

/// <summary>
/// Runs when there is no agent config — install time had no SERVER. It keeps the pipe
/// alive so the tray still gets an answer, and logs how to fix it.
/// </summary>
internal sealed partial class ConfigErrorWorker(
    ILogger<ConfigErrorWorker> logger,
    AgentStatus status) : BackgroundService
{
    private readonly ILogger<ConfigErrorWorker> _logger = logger;
    private readonly AgentStatus _status = status;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Either value may be null here; the fallbacks keep the message readable.
        LogConfigError(_logger, _status.ConfigError ?? "unknown", _status.Server ?? string.Empty);
        // Same pipe name as the normal worker, so the tray connects the same way. The task runs
        // until stoppingToken is cancelled.
        return new IpcServer(WindowsPipe.CreateListener("PelroNo.Agent.v1"), new StaticAgentControl(_status))
            .RunAsync(stoppingToken);
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "PelroNo cannot start: {Error} (server '{Server}'). Set SERVER at install or PelroNo:Server in settings.json.")]
    private static partial void LogConfigError(ILogger logger, string error, string server);
}
