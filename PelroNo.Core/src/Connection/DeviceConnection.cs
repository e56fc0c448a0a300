using System.Net.WebSockets;
using System.Text.Json;
using PelroNo.Core.Contract;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;

namespace PelroNo.Core.Connection;

/// <summary>
/// The paired device's live link to its server. Online: the WebSocket carries <c>hello</c>,
/// heartbeats, pushed jobs and their results; every other message goes to the handler. While the
/// socket cannot be had: <see cref="ConnectionState.Fallback"/>, polling the pending jobs over
/// HTTP and retrying the socket with a jittered back-off. A refused device ends as
/// <see cref="ConnectionState.Revoked"/> with its credentials deleted.
/// </summary>
public sealed class DeviceConnection
{
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);

    private readonly TorvedorApiClient _api;
    private readonly TorvedorServer _server;
    private readonly ITokenStore _tokens;
    private readonly IDeviceSocketFactory _sockets;
    private readonly JobPipeline _jobs;
    private readonly IDeviceStatusProvider _status;
    private readonly IEventLog _log;
    private readonly TimeProvider _time;
    private readonly DeviceConnectionOptions _options;
    private readonly Func<double> _jitter;

    /// <summary>One send at a time: the heartbeats and the message loop share the socket.</summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    /// <summary>Results that could not be sent, oldest first; sent after the next hello.</summary>
    private readonly Queue<JobResultMessage> _unsent = new();

    /// <summary>The latest results by job id, so a job that comes again gets the same answer.</summary>
    private readonly Dictionary<string, JobResultMessage> _recent = new(StringComparer.Ordinal);
    private readonly Queue<string> _recentOrder = new();

    private ConnectionState _state = ConnectionState.Disconnected;
    private bool _serverReachable = true;
    private DateTimeOffset _nextPollAt = DateTimeOffset.MinValue;
    private DateTimeOffset? _outageSince;
    private string? _reportedCode;

    public DeviceConnection(
        TorvedorApiClient api,
        TorvedorServer server,
        ITokenStore tokens,
        IDeviceSocketFactory sockets,
        JobPipeline jobs,
        IDeviceStatusProvider status,
        IEventLog log,
        TimeProvider time,
        DeviceConnectionOptions options)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _sockets = sockets ?? throw new ArgumentNullException(nameof(sockets));
        _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _jitter = options.JitterRandom ?? Random.Shared.NextDouble;
    }

    public event EventHandler<ConnectionState>? StateChanged;

    public event EventHandler<bool>? ReachabilityChanged;

    public ConnectionState State => _state;

    /// <summary>Whether the server answered lately, over the socket or over HTTP.</summary>
    public bool ServerReachable => _serverReachable;

    /// <summary>False once the server answered the pending-jobs poll with 404: it sends no jobs.</summary>
    public bool JobsAvailable { get; private set; } = true;

    /// <summary>
    /// Keeps the device connected until <paramref name="cancellationToken"/> is cancelled; returns
    /// when the device was revoked or its credentials are gone.
    /// </summary>
    public async Task RunAsync(IDeviceCommandHandler handler, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var attempt = 0;
        _outageSince = null;
        _reportedCode = null;
        try
        {
            SetState(ConnectionState.Connecting);
            while (_tokens.Load() is { } credentials)
            {
                var socket = await TryConnectAsync(credentials, cancellationToken).ConfigureAwait(false);
                if (socket is not null)
                {
                    attempt = 0;
                    await RunOnlineAsync(socket, handler, cancellationToken).ConfigureAwait(false);
                }

                // No socket, or it ended: poll over HTTP until the next attempt.
                _outageSince ??= _time.GetUtcNow();
                SetState(ConnectionState.Fallback);
                await FallbackAsync(_time.GetUtcNow() + RetryDelay(attempt++), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (TorvedorApiException ex) when (ex.IsUnauthorized)
        {
            // Deleted before the state changes, so listeners already see the device as unpaired.
            _tokens.Delete();
            SetState(ConnectionState.Revoked);
            _log.Write(LogCodes.Auth002);
        }
        finally
        {
            if (_state != ConnectionState.Revoked)
            {
                SetState(ConnectionState.Disconnected);
            }
        }
    }

    private async Task<IDeviceSocket?> TryConnectAsync(DeviceCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            return await _sockets.ConnectAsync(
                _server.WebSocketUri(credentials.DeviceId),
                $"{ApiPaths.AuthScheme} {credentials.Token}",
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <summary>One socket session: returns when the socket closes or breaks.</summary>
    private async Task RunOnlineAsync(IDeviceSocket socket, IDeviceCommandHandler handler, CancellationToken cancellationToken)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var heartbeats = Task.CompletedTask;
        try
        {
            await SendAsync(socket, new HelloMessage(_options.AgentVersion, _status.PrintersHash, _options.Capabilities), cancellationToken)
                .ConfigureAwait(false);
            _outageSince = null;
            _reportedCode = null;
            SetReachable(true);
            SetState(ConnectionState.Online);

            while (_unsent.TryPeek(out var unsent))
            {
                await SendAsync(socket, unsent, cancellationToken).ConfigureAwait(false);
                _unsent.Dequeue();
            }

            heartbeats = SendHeartbeatsAsync(socket, session.Token);
            while (true)
            {
                var received = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                if (received.Closed)
                {
                    // A revoked device is told apart when the next handshake is refused.
                    return;
                }

                // Frames that do not parse, and types this version does not know, are skipped.
                switch (MessageParser.Parse(received.Text!).Message)
                {
                    case JobMessage job:
                        var result = Finish(await _jobs.RunAsync(job, cancellationToken).ConfigureAwait(false));
                        if (result is not null)
                        {
                            await SendResultAsync(socket, result, cancellationToken).ConfigureAwait(false);
                        }

                        break;
                    case { } message:
                        await handler.HandleAsync(message, cancellationToken).ConfigureAwait(false);
                        break;
                }
            }
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            // The socket broke; the caller falls back and connects again.
        }
        finally
        {
            await session.CancelAsync().ConfigureAwait(false);
            await heartbeats.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            await socket.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task SendHeartbeatsAsync(IDeviceSocket socket, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(_options.HeartbeatInterval, _time, cancellationToken).ConfigureAwait(false);
                await SendAsync(socket, new HeartbeatMessage(_status.PrinterStatuses), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            // Wakes the message loop, which is waiting on the same dead socket.
            socket.Abort();
        }
    }

    private async Task SendResultAsync(IDeviceSocket socket, JobResultMessage result, CancellationToken cancellationToken)
    {
        try
        {
            await SendAsync(socket, result, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            KeepUnsent(result);
            throw;
        }
    }

    private async Task SendAsync(IDeviceSocket socket, DeviceMessage message, CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendTextAsync(MessageParser.Serialize(message), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>Polls the pending jobs every FallbackPollInterval until <paramref name="retryAt"/>.</summary>
    private async Task FallbackAsync(DateTimeOffset retryAt, CancellationToken cancellationToken)
    {
        while (true)
        {
            var now = _time.GetUtcNow();
            if (now >= _nextPollAt)
            {
                await PollAsync(cancellationToken).ConfigureAwait(false);
                now = _time.GetUtcNow();
                _nextPollAt = now + _options.FallbackPollInterval;
            }

            if (_outageSince is { } since && now - since >= _options.RetryGracePeriod)
            {
                // The HTTP side answering while the socket does not points at a proxy or firewall.
                var code = _serverReachable ? LogCodes.Net002 : LogCodes.Net001;
                if (code != _reportedCode)
                {
                    _reportedCode = code;
                    _log.Write(code);
                }
            }

            var wake = _nextPollAt < retryAt ? _nextPollAt : retryAt;
            if (wake > now)
            {
                await Task.Delay(wake - now, _time, cancellationToken).ConfigureAwait(false);
            }

            if (wake == retryAt)
            {
                return;
            }
        }
    }

    /// <summary>One poll: claims, prints and reports each pending job.</summary>
    private async Task PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            var pending = await _api.GetPendingJobsAsync(cancellationToken).ConfigureAwait(false);
            SetReachable(true);
            JobsAvailable = pending is not null;
            foreach (var jobId in pending?.JobIds ?? [])
            {
                // Null: the job is gone or another device took it.
                var claim = await _api.ClaimJobAsync(jobId, cancellationToken).ConfigureAwait(false);
                var result = claim is null
                    ? null
                    : Finish(await _jobs.RunClaimedAsync(jobId, claim, cancellationToken).ConfigureAwait(false));
                if (result is null)
                {
                    continue;
                }

                try
                {
                    await _api.PostJobResultAsync(
                        jobId,
                        new JobResultRequest(result.Status, result.Timings, result.ErrorCode, result.Message),
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
                {
                    KeepUnsent(result);
                    throw;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or TorvedorApiException { IsUnauthorized: false })
        {
            // The server answered, if not as hoped; the next poll tries again.
            SetReachable(true);
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            SetReachable(false);
        }
    }

    /// <summary>
    /// The message for a finished job, remembered; for a duplicate, the one sent before, if still
    /// known.
    /// </summary>
    private JobResultMessage? Finish(JobResult result)
    {
        var message = result.ToMessage();
        if (message is null)
        {
            return _recent.GetValueOrDefault(result.JobId);
        }

        if (_recent.TryAdd(message.JobId, message))
        {
            _recentOrder.Enqueue(message.JobId);
            if (_recentOrder.Count > _options.RecentResultCapacity)
            {
                _recent.Remove(_recentOrder.Dequeue());
            }
        }
        else
        {
            _recent[message.JobId] = message;
        }

        return message;
    }

    private void KeepUnsent(JobResultMessage result)
    {
        _unsent.Enqueue(result);
        if (_unsent.Count > _options.UnsentResultCapacity)
        {
            _unsent.Dequeue();
        }
    }

    /// <summary>The back-off before the next socket attempt: doubling, capped, half of it random.</summary>
    private TimeSpan RetryDelay(int attempt)
    {
        var ceiling = Math.Min(
            _options.MaxReconnectDelay.TotalMilliseconds,
            FirstRetryDelay.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 16)));
        return TimeSpan.FromMilliseconds(ceiling * (0.5 + (0.5 * _jitter())));
    }

    /// <summary>The server or the network failed; not our own cancellation.</summary>
    private static bool IsNetworkFailure(Exception ex, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested &&
        ex is WebSocketException or HttpRequestException or IOException or OperationCanceledException;

    private void SetState(ConnectionState state)
    {
        if (_state != state)
        {
            _state = state;
            StateChanged?.Invoke(this, state);
        }
    }

    private void SetReachable(bool reachable)
    {
        if (_serverReachable != reachable)
        {
            _serverReachable = reachable;
            ReachabilityChanged?.Invoke(this, reachable);
        }
    }
}
