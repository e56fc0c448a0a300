using PelroNo.Core.Contract;

namespace PelroNo.Core.Logs;

/// <summary>Ships the event log to the server endpoint <c>POST /api/devices/me/logs/</c>.</summary>
public interface ILogSender
{
    /// <summary>Sends a batch of event log records to the server; the result tells what to do with the queue next (see <see cref="LogPostResult"/>).</summary>
    Task<LogPostResult> PostLogsAsync(IReadOnlyList<LogEventDto> events, CancellationToken cancellationToken);
}
