using PelroNo.Core.Contract;

namespace PelroNo.Core.Logs;

/// <summary>
/// Uploads the device event log to the server in batches. Events wait in a bounded queue (the
/// oldest go first when it is full) until <see cref="FlushAsync"/> sends them; the agent runs
/// <see cref="RunAsync"/> while the device is paired.
/// </summary>
public sealed class LogShipper
{
    /// <summary>Events kept waiting at most; older ones are dropped beyond this.</summary>
    private const int QueueCapacity = 1000;

    /// <summary>Events in one upload.</summary>
    private const int BatchSize = 100;

    private readonly ILogSender _sender;
    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;
    /// <summary>Guards _queue and _quotaReported.</summary>
    private readonly Lock _gate = new();
    /// <summary>One flush at a time, so a batch is never sent twice.</summary>
    private readonly SemaphoreSlim _flushing = new(1, 1);
    private readonly LinkedList<AgentLogEvent> _queue = new();

    /// <summary>
    /// Set once QuotaExceeded is raised, cleared by the next accepted batch. The LOG-001 written on
    /// the event is shipped too and answered with the same quota error; this keeps that answer from
    /// raising the event again and again.
    /// </summary>
    private bool _quotaReported;

    /// <param name="sender">The server API (<c>TorvedorApiClient</c>).</param>
    /// <param name="time">Clock for the wait between uploads.</param>
    /// <param name="interval">Wait between uploads in <see cref="RunAsync"/>; 30 seconds when null.</param>
    public LogShipper(ILogSender sender, TimeProvider time, TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(time);
        _sender = sender;
        _time = time;
        _interval = interval ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>Raised when the server answers device_log_quota_exceeded (once until a batch is accepted again).</summary>
    public event EventHandler? QuotaExceeded;

    /// <summary>Queues an event for upload.</summary>
    internal void Enqueue(AgentLogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        using (_gate.EnterScope())
        {
            _queue.AddLast(logEvent);
            if (_queue.Count > QueueCapacity) _queue.RemoveFirst();
        }
    }

    /// <summary>Uploads the queue every interval until <paramref name="cancellationToken"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await FlushAsync(cancellationToken).ConfigureAwait(false);
            await Task.Delay(_interval, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends the queued events batch by batch. A batch the server stored, refused or answered with
    /// the quota error leaves the queue; on RetryLater, an API error (e.g. 401/403) or a network
    /// failure it stays queued for the next flush, and this flush stops.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        await _flushing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                List<AgentLogEvent> batch;
                using (_gate.EnterScope()) batch = [.. _queue.Take(BatchSize)];
                if (batch.Count == 0) return;

                LogPostResult result;
                try
                {
                    result = await _sender.PostLogsAsync(
                        [.. batch.Select(e => new LogEventDto(e.Timestamp, e.Level, e.Code, e.Message, e.Details))],
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (result == LogPostResult.RetryLater) return;

                bool raise = false;
                using (_gate.EnterScope())
                {
                    // Only the sent events leave: the queue may have dropped some of them meanwhile.
                    foreach (var sent in batch)
                        if (ReferenceEquals(_queue.First?.Value, sent)) _queue.RemoveFirst();
                    if (result == LogPostResult.Accepted) _quotaReported = false;
                    if (result == LogPostResult.QuotaExceeded && !_quotaReported) _quotaReported = raise = true;
                }

                if (raise) QuotaExceeded?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _flushing.Release();
        }
    }
}
