/*
 * Wraps the server's device HTTP endpoints behind the pairing, log-sending and update-feed
 * interfaces. Each call builds its URI from the server's API paths and goes through SendAsync,
 * which adds the identity headers, the device token or poll secret when asked, and a JSON body,
 * then stamps the contact time under a lock. The answer then passes through ReadAsync or
 * EnsureSuccessAsync, which turn a non-success status into TorvedorApiException with the body's
 * error code; some methods check 404 or 409 first and return null instead. Document downloads use
 * the separate downloads client and skip SendAsync, so they carry no token and leave the contact
 * time alone. Log posting maps statuses and transport failures to a LogPostResult and throws only
 * for 401/403.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Updates;

namespace PelroNo.Core.Connection;

/// <summary>
/// The device API of the Torvedor server (<see cref="ApiPaths"/>). Every request carries the agent
/// and Windows version headers; the device calls carry <c>Authorization: Device &lt;token&gt;</c> from
/// the token store once the device is paired. A non-success answer that a method does not map
/// itself throws <see cref="TorvedorApiException"/> (401/403: <see cref="TorvedorApiException.IsUnauthorized"/>);
/// network failures surface as <see cref="HttpRequestException"/> or <see cref="TaskCanceledException"/>.
/// </summary>
public sealed class TorvedorApiClient : IPairingApi, ILogSender, IUpdateFeed
{
    /// <summary>
    /// The error code in a 4xx body that PostLogsAsync turns into QuotaExceeded instead of
    /// Rejected.
    /// </summary>
    private const string LogQuotaExceeded = "device_log_quota_exceeded";

    private readonly HttpClient _http;
    private readonly TorvedorServer _server;
    private readonly ITokenStore _tokens;
    private readonly TimeProvider _time;
    private readonly AgentIdentity _identity;
    /// <summary>
    /// Used only by DownloadAsync; its requests still get the identity headers from NewRequest, but
    /// never the Authorization header.
    /// </summary>
    private readonly HttpClient _downloads;
    /// <summary>
    /// Guards only _lastContactAt, which SendAsync writes after each answer and LastContactAt reads
    /// from any thread.
    /// </summary>
    private readonly Lock _gate = new();
    private DateTimeOffset? _lastContactAt;

    public TorvedorApiClient(HttpClient http, TorvedorServer server, ITokenStore tokens,
        TimeProvider time, AgentIdentity identity, HttpClient downloads)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _downloads = downloads ?? throw new ArgumentNullException(nameof(downloads));
    }

    /// <summary>When the server last answered a request (any HTTP status); null before the first answer.</summary>
    public DateTimeOffset? LastContactAt
    {
        get
        {
            lock (_gate)
            {
                return _lastContactAt;
            }
        }
    }

    /// <inheritdoc />
    public async Task<PairingResponse> StartPairingAsync(PairingRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await SendAsync(HttpMethod.Post, _server.Api(ApiPaths.Pairing), request,
            authorize: false, pollSecret: null, cancellationToken).ConfigureAwait(false);
        var pairing = await ReadAsync<PairingResponse>(response, cancellationToken).ConfigureAwait(false);
        // ServerTime comes from the answer's Date header and is null when the server sends none;
        // the other fields stay as the body gave them.
        return pairing with { ServerTime = response.Headers.Date };
    }

    /// <inheritdoc />
    public async Task<PairingStatusResponse> GetPairingStatusAsync(string pairingId, string pollSecret, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(pairingId);
        ArgumentException.ThrowIfNullOrEmpty(pollSecret);
        // Pairing has no device token yet, so authorization is off and the poll secret goes in its
        // own header instead.
        using var response = await SendAsync(HttpMethod.Get, _server.Api(ApiPaths.PairingStatus, pairingId), null,
            authorize: false, pollSecret, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<PairingStatusResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>PUT the printer list; the server answers with its printer list.</summary>
    public async Task<PrintersPutResponse> PutPrintersAsync(PrintersPutRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await SendAsync(HttpMethod.Put, _server.Api(ApiPaths.Printers), request,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<PrintersPutResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The device's configuration.</summary>
    public async Task<DeviceConfig> GetConfigAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, _server.Api(ApiPaths.Config), null,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<DeviceConfig>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The ids of the jobs waiting for this device; null on 404: this server sends no jobs.</summary>
    public async Task<PendingJobsResponse?> GetPendingJobsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, _server.Api(ApiPaths.PendingJobs), null,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        // The status is checked before ReadAsync, which would throw TorvedorApiException on 404;
        // other failures still throw there.
        return response.StatusCode == HttpStatusCode.NotFound
            ? null
            : await ReadAsync<PendingJobsResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Claims a pending job; null on 404 or 409: the job is gone or another claim took it.</summary>
    public async Task<ClaimResponse?> ClaimJobAsync(string jobId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(jobId);
        using var response = await SendAsync(HttpMethod.Post, _server.Api(ApiPaths.Claim, jobId), null,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        // Only these two statuses become null; any other non-success answer still throws through
        // ReadAsync.
        return response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict
            ? null
            : await ReadAsync<ClaimResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads a job's document through the downloads client; a relative <paramref name="url"/>
    /// resolves against the server. No device token is sent: the URL is signed.
    /// </summary>
    /// <exception cref="InvalidDataException">The document is larger than <paramref name="maxBytes"/>.</exception>
    public async Task<byte[]> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        // BaseUri always ends in a slash, so "files/a" resolves under it; by Uri rules "/files/a"
        // resolves from the host root and an absolute url replaces the base entirely.
        using var request = NewRequest(HttpMethod.Get, new Uri(_server.BaseUri, url));
        // ResponseHeadersRead returns once the headers arrive, so the declared length can be
        // checked before any of the body is buffered.
        using var response = await _downloads.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // When the server sends no Content-Length the lifted comparison is false, and only the
        // loop below enforces the limit.
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new InvalidDataException($"The document is larger than {maxBytes} bytes.");
        }

        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The check comes before the write, so the buffer never exceeds maxBytes; with
                // maxBytes 100000, a full first chunk of 81920 and a second read of 20000 gives
                // 101920 and throws.
                if (buffer.Length + read > maxBytes)
                {
                    throw new InvalidDataException($"The document is larger than {maxBytes} bytes.");
                }

                buffer.Write(chunk, 0, read);
            }

            // An empty body returns an empty array; maxBytes 0 accepts only that.
            return buffer.ToArray();
        }
    }

    /// <summary>Reports the result of a claimed job.</summary>
    public async Task PostJobResultAsync(string jobId, JobResultRequest result, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(jobId);
        ArgumentNullException.ThrowIfNull(result);
        using var response = await SendAsync(HttpMethod.Post, _server.Api(ApiPaths.Result, jobId), result,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        // Only the status matters here; a success body is not read.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Tells the server this device unpairs itself.</summary>
    public async Task UnpairAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, _server.Api(ApiPaths.Unpair), null,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <exception cref="TorvedorApiException">401/403: the device was revoked.</exception>
    public async Task<LogPostResult> PostLogsAsync(IReadOnlyList<LogEventDto> events, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(events);
        try
        {
            // An empty event list is still sent as a batch.
            using var response = await SendAsync(HttpMethod.Post, _server.Api(ApiPaths.Logs), new LogsPostRequest(events),
                authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return LogPostResult.Accepted;
            }

            // A 400 gives Rejected, a 429 or 503 gives RetryLater, and a 3xx also falls to
            // RetryLater since it is neither success nor 4xx.
            var status = (int)response.StatusCode;
            // Only 4xx bodies are parsed for an error code; for any other status error stays null.
            var error = status is >= 400 and < 500
                ? await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false)
                : null;
            // Checked before the 401/403 test, so a 403 carrying the quota code returns
            // QuotaExceeded rather than throwing.
            if (error == LogQuotaExceeded)
            {
                return LogPostResult.QuotaExceeded;
            }

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new TorvedorApiException(response.StatusCode, error);
            }

            // 408 and 429 ask for a later try; any other 4xx refuses the batch itself.
            return status is >= 400 and < 500 && status is not 408 and not 429
                ? LogPostResult.Rejected
                : LogPostResult.RetryLater;
        }
        catch (HttpRequestException)
        {
            // No answer came at all, so the batch may be sent again later.
            return LogPostResult.RetryLater;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's timeout, not the caller's cancellation.
            return LogPostResult.RetryLater;
        }
    }

    /// <inheritdoc />
    /// <returns>The channel's newest release; null when the server has no feed (404).</returns>
    public async Task<UpdateFeedEntry> GetLatestAsync(UpdateChannel channel, CancellationToken cancellationToken)
    {
        // The enum name is converted to snake case, so a member named StableBeta would be sent as
        // "stable_beta"; setting Query replaces any query the path had.
        var uri = new UriBuilder(_server.Api(ApiPaths.UpdatesLatest))
        {
            Query = "channel=" + JsonNamingPolicy.SnakeCaseLower.ConvertName(channel.ToString()),
        }.Uri;
        using var response = await SendAsync(HttpMethod.Get, uri, null,
            authorize: true, pollSecret: null, cancellationToken).ConfigureAwait(false);
        // 404 is tested before ReadAsync, which would throw TorvedorApiException on it.
        return response.StatusCode == HttpStatusCode.NotFound
            ? null!
            : await ReadAsync<UpdateFeedEntry>(response, cancellationToken).ConfigureAwait(false);
    }

    private HttpRequestMessage NewRequest(HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        // TryAddWithoutValidation skips header-value parsing, so an unusual version string does
        // not throw; a header it cannot add is dropped without error.
        request.Headers.TryAddWithoutValidation(ApiPaths.AgentVersionHeader, _identity.AgentVersion);
        request.Headers.TryAddWithoutValidation(ApiPaths.WindowsVersionHeader, _identity.WindowsVersion);
        return request;
    }

    /// <summary>
    /// The request is disposed on return, but the response belongs to the caller, and every caller
    /// disposes it with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, object? body,
        bool authorize, string? pollSecret, CancellationToken cancellationToken)
    {
        using var request = NewRequest(method, uri);
        // The header is set only when the store holds credentials; an unpaired device sends the
        // call without it and the server's refusal surfaces as a 401 or 403.
        if (authorize && _tokens.Load() is { } credentials)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(ApiPaths.AuthScheme, credentials.Token);
        }

        if (pollSecret is not null)
        {
            request.Headers.TryAddWithoutValidation(ApiPaths.PollSecretHeader, pollSecret);
        }

        if (body is not null)
        {
            // The runtime type is serialized because body is typed object, which would otherwise
            // lose the request's properties.
            request.Content = JsonContent.Create(body, body.GetType(), options: TorvedorJson.Options);
        }

        // A network failure or timeout throws here, before the stamp below, so only an actual
        // answer of any status moves LastContactAt.
        var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _lastContactAt = _time.GetUtcNow();
        }

        return response;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A body that is the JSON literal null deserializes to null and is turned into
        // JsonException rather than returned.
        return await response.Content.ReadFromJsonAsync<T>(TorvedorJson.Options, cancellationToken).ConfigureAwait(false)
            ?? throw new JsonException($"The server answered an empty {typeof(T).Name}.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The error code is read from the body before throwing, so the exception message can
            // include it.
            throw new TorvedorApiException(response.StatusCode,
                await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>The <c>error</c> field of a JSON error body, or null.</summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // An empty or non-JSON body makes Parse throw JsonException, which the catch below
            // turns into null.
            using var document = JsonDocument.Parse(body);
            // Only a string error property on an object root counts; {"error":42} or a top-level
            // array gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
