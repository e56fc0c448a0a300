using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;

namespace PelroNo.Core.Pairing;

/// <summary>
/// Pairs an unpaired PC: asks the server for a code, shows it (<see cref="CurrentCode"/>), polls
/// with the poll secret until an administrator enters the code in Torvedor, then saves the device
/// credentials. An expired code (AUTH-001) or <see cref="RequestNewCode"/> gives a new code; while
/// the server cannot be reached the service retries.
/// </summary>
public sealed class PairingService
{
    private readonly IPairingApi _api;
    private readonly ITokenStore _tokens;
    private readonly IEventLog _eventLog;
    private readonly TimeProvider _time;
    private readonly Func<PairingRequest> _request;
    private readonly PairingOptions _options;
    /// <summary>Guards _code, _serverReachable and _renew.</summary>
    private readonly Lock _gate = new();

    private PairingCode? _code;
    private bool _serverReachable = true;
    /// <summary>Cancelled by RequestNewCode: ends the attempt on the current code.</summary>
    private CancellationTokenSource _renew = new();

    public PairingService(
        IPairingApi api,
        ITokenStore tokens,
        IEventLog eventLog,
        TimeProvider time,
        Func<PairingRequest> request,
        PairingOptions? options = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _eventLog = eventLog ?? throw new ArgumentNullException(nameof(eventLog));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _options = options ?? new PairingOptions();
    }

    /// <summary>
    /// The code being polled, its expiry on the local clock; null before the first code, while a
    /// new one cannot be had, and once paired.
    /// </summary>
    public PairingCode? CurrentCode
    {
        get
        {
            using (_gate.EnterScope()) return _code;
        }
    }

    /// <summary>False while the last start or poll could not reach the server.</summary>
    public bool ServerReachable
    {
        get
        {
            using (_gate.EnterScope()) return _serverReachable;
        }
    }

    /// <summary>Raised when <see cref="CurrentCode"/> or <see cref="ServerReachable"/> changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Abandons the shown code: the run asks the server for a new one at once.</summary>
    public void RequestNewCode()
    {
        CancellationTokenSource renew;
        using (_gate.EnterScope()) renew = _renew;
        renew.Cancel();
    }

    /// <summary>
    /// Runs until the PC is paired and returns the saved credentials. Throws when cancelled, or
    /// when the server answers with an error (the caller's restart loop starts it again).
    /// </summary>
    public async Task<DeviceCredentials> RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, NextRenewToken());
            try
            {
                if (await PairOnceAsync(attempt.Token).ConfigureAwait(false) is { } credentials)
                {
                    return credentials;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // RequestNewCode ended the attempt; the next one starts with a new code.
            }
        }
    }

    /// <summary>
    /// One code: start, then poll until paired (the credentials) or the code is done with (null).
    /// </summary>
    private async Task<DeviceCredentials?> PairOnceAsync(CancellationToken cancellationToken)
    {
        PairingResponse started;
        try
        {
            started = await _api.StartPairingAsync(_request(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsUnreachable(ex, cancellationToken))
        {
            Update(null, reachable: false);
            await Task.Delay(_options.RetryDelay, _time, cancellationToken).ConfigureAwait(false);
            return null;
        }

        var code = new PairingCode(started.Code, started.LocalExpiry(_time.GetUtcNow()));
        Update(code, reachable: true);

        while (true)
        {
            var interval = ServerReachable ? _options.PollInterval : _options.RetryDelay;
            var remaining = code.RemainingAt(_time.GetUtcNow());
            await Task.Delay(remaining < interval ? remaining : interval, _time, cancellationToken).ConfigureAwait(false);

            PairingStatusResponse? status = null;
            try
            {
                status = await _api.GetPairingStatusAsync(started.PairingId, started.PollSecret, cancellationToken)
                    .ConfigureAwait(false);
                Update(code, reachable: true);
            }
            catch (Exception ex) when (IsUnreachable(ex, cancellationToken))
            {
                Update(code, reachable: false);
            }

            if (status?.Status == PairingState.Paired)
            {
                if (status.DeviceId is null || status.DeviceToken is null)
                {
                    throw new InvalidDataException("The server reported the device paired without its id and token.");
                }

                var credentials = new DeviceCredentials(status.DeviceId, status.DeviceToken, status.CompanyName);
                _tokens.Save(credentials);
                Update(null, reachable: true);
                _eventLog.Write(LogCodes.Pair001);
                return credentials;
            }

            // The server has the last word while it answers; without it the local expiry decides.
            if (status?.Status == PairingState.Expired || code.IsExpiredAt(_time.GetUtcNow()))
            {
                _eventLog.Write(LogCodes.Auth001);
                Update(null, ServerReachable);
                return null;
            }
        }
    }

    /// <summary>A fresh token for the next attempt, unless the current one is still unused.</summary>
    private CancellationToken NextRenewToken()
    {
        using (_gate.EnterScope())
        {
            // A request made between two attempts is answered by the attempt about to start.
            if (_renew.IsCancellationRequested)
            {
                _renew = new CancellationTokenSource();
            }

            return _renew.Token;
        }
    }

    /// <summary>
    /// No answer at all: a network failure, or the HTTP client's timeout (a cancellation that is
    /// not ours).
    /// </summary>
    private static bool IsUnreachable(Exception ex, CancellationToken cancellationToken) =>
        ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    private void Update(PairingCode? code, bool reachable)
    {
        using (_gate.EnterScope())
        {
            if (Equals(_code, code) && _serverReachable == reachable)
            {
                return;
            }

            _code = code;
            _serverReachable = reachable;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
