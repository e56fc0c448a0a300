// Stands in for the Torvedor server, which cannot be had on these machines: the device API of
// ApiPaths (pairing, printers, config, jobs, logs, updates, unpair) and the device WebSocket
// /ws/devices/{id}, with all state in memory. The /_control/ calls below drive it for runs and tests
// (approve a pairing code, queue a job, send a message, set config and the update feed, revoke,
// turn the WebSocket or the jobs path off, make logs hit the quota) and read back what the agent sent.
// Start: dotnet run --project stubs/TorvedorServer -- --urls http://127.0.0.1:5080
// (or, once built: dotnet stubs/TorvedorServer/bin/Debug/net10.0/TorvedorServer.dll --urls http://127.0.0.1:5080).
// Revoking a device closes its socket with PolicyViolation "device_revoked"; the WebSocket turned off
// answers the handshake 503; every device call with a bad, revoked or unpaired token answers 401.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var gate = new Lock();
var pairings = new Dictionary<string, Pairing>();
var devices = new Dictionary<string, Device>();
var jobs = new Dictionary<long, Job>();
var reports = new List<JsonObject>();
var updates = new Dictionary<string, JsonObject>();
var codeLifetime = TimeSpan.FromMinutes(10);
long nextDeviceId = 1000, nextJobId = 5000;

static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
static async Task<JsonObject> Body(HttpRequest request)
{
    var text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    return text.Length == 0 ? [] : JsonNode.Parse(text)?.AsObject() ?? [];
}

// The device that the request's "Authorization: Device <token>" names, if it is still valid.
Device? Authorize(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    lock (gate)
    {
        var device = header.StartsWith("Device ", StringComparison.Ordinal)
            ? devices.Values.FirstOrDefault(d => d.Token == header[7..] && !d.Revoked && !d.Unpaired)
            : null;
        if (device is not null)
        {
            device.AgentVersion = context.Request.Headers["X-Agent-Version"].ToString();
            device.WindowsVersion = context.Request.Headers["X-Windows-Version"].ToString();
        }

        return device;
    }
}

void Report(string kind, Device device, JsonNode? body, string? via = null)
{
    lock (gate)
    {
        reports.Add(new JsonObject
        {
            ["kind"] = kind, ["device_id"] = device.Id, ["via"] = via,
            ["at"] = DateTimeOffset.UtcNow.ToString("O"), ["body"] = body?.DeepClone(),
        });
    }
}

JsonObject JobMessage(Job job)
{
    var message = new JsonObject
    {
        ["type"] = "job", ["job_id"] = job.Id, ["printer"] = job.Printer, ["format"] = job.Format,
        ["copies"] = job.Copies, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(job.Bytes)),
        ["size"] = job.Bytes.Length, ["document_name"] = job.Name,
    };
    message[job.Inline ? "file_b64" : "download_url"] = job.Inline ? Convert.ToBase64String(job.Bytes) : job.DownloadUrl;
    return message;
}

// Pushes the device's jobs (or the one job) not yet claimed or done, if its socket is open.
async Task PushJobsAsync(Device device, long? only = null)
{
    List<Job> due;
    Connection? socket;
    lock (gate)
    {
        socket = device.Socket;
        due = socket is null ? [] : [.. jobs.Values.Where(j => j.DeviceId == device.Id && !j.Claimed && !j.Done && (only ?? j.Id) == j.Id)];
    }

    foreach (var job in due)
    {
        await socket!.SendAsync(JobMessage(job).ToJsonString());
    }
}

// ---- Device API ----

app.MapPost("/api/devices/pairing/", async (HttpRequest request) =>
{
    var body = await Body(request);
    var pairing = new Pairing(Secret(), RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"), Secret(),
        DateTimeOffset.UtcNow + codeLifetime, body["machine_name"]?.GetValue<string>() ?? string.Empty);
    lock (gate)
    {
        pairings[pairing.Id] = pairing;
    }

    return Results.Json(new JsonObject
    {
        ["pairing_id"] = pairing.Id, ["code"] = pairing.Code,
        ["expires_at"] = pairing.ExpiresAt.ToString("O"), ["poll_secret"] = pairing.PollSecret,
    }, statusCode: 201);
});

app.MapGet("/api/devices/pairing/{id}/", (string id, HttpRequest request) =>
{
    lock (gate)
    {
        if (!pairings.TryGetValue(id, out var pairing))
        {
            return Error(404, "not_found");
        }

        if (request.Headers["X-Poll-Secret"].ToString() != pairing.PollSecret)
        {
            return Error(403, "invalid_poll_secret");
        }

        return Results.Json(pairing.Device is { } device
            ? new JsonObject
            {
                ["status"] = "paired", ["device_id"] = long.Parse(device.Id),
                ["device_token"] = device.Token, ["company_name"] = device.CompanyName,
            }
            : new JsonObject { ["status"] = DateTimeOffset.UtcNow >= pairing.ExpiresAt ? "expired" : "pending" });
    }
});

app.MapPut("/api/devices/me/printers/", async (HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    var body = await Body(context.Request);
    Report("printers", device, body);
    var printers = new JsonArray();
    foreach (var printer in body["printers"]?.AsArray() ?? [])
    {
        printers.Add(new JsonObject
        {
            ["id"] = printer?["id"]?.DeepClone(), ["name"] = printer?["name"]?.DeepClone(),
            ["language"] = printer?["suggested_language"]?.DeepClone(), ["language_confirmed"] = false,
        });
    }

    return Results.Json(new JsonObject { ["printers"] = printers });
});

app.MapGet("/api/devices/me/config/", (HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    lock (gate)
    {
        var config = device.Config?.DeepClone().AsObject() ?? new JsonObject { ["name"] = device.MachineName };
        config["device_id"] = long.Parse(device.Id);
        return Results.Json(config);
    }
});

app.MapGet("/api/devices/jobs/pending/", (HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    lock (gate)
    {
        return device.JobsPathOn
            ? Results.Json(new JsonObject
            {
                ["job_ids"] = new JsonArray([.. jobs.Values.Where(j => j.DeviceId == device.Id && !j.Claimed && !j.Done)
                    .Select(j => (JsonNode)j.Id)]),
            })
            : Error(404, "not_found");
    }
});

app.MapPost("/api/devices/jobs/{id}/claim/", (long id, HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    lock (gate)
    {
        if (!device.JobsPathOn || !jobs.TryGetValue(id, out var job) || job.DeviceId != device.Id)
        {
            return Error(404, "not_found");
        }

        if (job.Claimed || job.Done)
        {
            return Error(409, "already_claimed");
        }

        job.Claimed = true;
        var claim = JobMessage(job);
        claim.Remove("type");
        claim.Remove("job_id");
        // A claimed document is always downloaded, inline job or not.
        claim.Remove("file_b64");
        claim["download_url"] = job.DownloadUrl;
        return Results.Json(claim);
    }
});

app.MapGet("/files/{id}", (long id, string? sig) =>
{
    lock (gate)
    {
        return jobs.TryGetValue(id, out var job) && sig == job.Signature
            ? Results.Bytes(job.Bytes, "application/octet-stream")
            : Error(404, "not_found");
    }
});

app.MapPost("/api/devices/jobs/{id}/result/", async (long id, HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    var body = await Body(context.Request);
    lock (gate)
    {
        if (!jobs.TryGetValue(id, out var job) || job.DeviceId != device.Id)
        {
            return Error(404, "not_found");
        }

        job.Done = true;
    }

    body["job_id"] = id;
    Report("results", device, body, "http");
    return Results.NoContent();
});

app.MapPost("/api/devices/me/logs/", async (HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    if (device.LogQuotaExceeded)
    {
        return Error(429, "device_log_quota_exceeded");
    }

    foreach (var logEvent in (await Body(context.Request))["events"]?.AsArray() ?? [])
    {
        Report("logs", device, logEvent);
    }

    return Results.NoContent();
});

app.MapGet("/api/devices/updates/latest/", (HttpContext context, string? channel) =>
{
    if (Authorize(context) is null)
    {
        return Error(401, "invalid_token");
    }

    lock (gate)
    {
        return updates.TryGetValue(channel ?? "stable", out var entry) ? Results.Json(entry) : Error(404, "no_update");
    }
});

app.MapPost("/api/devices/me/unpair/", async (HttpContext context) =>
{
    if (Authorize(context) is not { } device)
    {
        return Error(401, "invalid_token");
    }

    Connection? socket;
    lock (gate)
    {
        device.Unpaired = true;
        socket = device.Socket;
    }

    await (socket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "unpaired") ?? Task.CompletedTask);
    return Results.NoContent();
});

app.Map("/ws/devices/{id}", async (string id, HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        return Error(400, "websocket_expected");
    }

    if (Authorize(context) is not { } device || device.Id != id)
    {
        return Error(401, "invalid_token");
    }

    if (!device.WebSocketOn)
    {
        return Error(503, "websocket_unavailable");
    }

    using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
    var socket = new Connection(webSocket);
    Connection? previous;
    lock (gate)
    {
        previous = device.Socket;
        device.Socket = socket;
    }

    previous?.Socket.Abort();
    try
    {
        while (await socket.ReceiveAsync(context.RequestAborted) is { } text)
        {
            var message = JsonNode.Parse(text)?.AsObject();
            switch (message?["type"]?.GetValue<string>())
            {
                case "hello":
                    Report("hellos", device, message);
                    await socket.SendAsync("""{"type":"config.updated"}""");
                    await PushJobsAsync(device);
                    break;
                case "heartbeat":
                    Report("heartbeats", device, message);
                    break;
                case "job.result":
                    lock (gate)
                    {
                        if (long.TryParse(message["job_id"]?.ToString(), out var jobId) && jobs.TryGetValue(jobId, out var job))
                        {
                            job.Done = true;
                        }
                    }

                    Report("results", device, message, "ws");
                    break;
            }
        }

        if (webSocket.State == WebSocketState.CloseReceived)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
    {
    }
    finally
    {
        lock (gate)
        {
            if (device.Socket == socket)
            {
                device.Socket = null;
            }
        }
    }

    return Results.Empty;
});

// ---- Control ----

app.MapPost("/_control/pairing", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        codeLifetime = TimeSpan.FromSeconds(body["code_lifetime_seconds"]?.GetValue<double>() ?? codeLifetime.TotalSeconds);
    }

    return Results.NoContent();
});

app.MapPost("/_control/pairings/{code}/approve", async (string code, HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        var pairing = pairings.Values.FirstOrDefault(p => p.Code == code && p.Device is null && DateTimeOffset.UtcNow < p.ExpiresAt);
        if (pairing is null)
        {
            return Error(404, "no_such_code");
        }

        var device = new Device((nextDeviceId++).ToString(), Secret(), pairing.MachineName)
        {
            CompanyName = body["company_name"]?.GetValue<string>(),
        };
        devices[device.Id] = device;
        pairing.Device = device;
        return Results.Json(new JsonObject { ["device_id"] = device.Id });
    }
});

app.MapGet("/_control/devices", () =>
{
    lock (gate)
    {
        return Results.Json(new JsonArray([.. devices.Values.Select(d => (JsonNode)new JsonObject
        {
            ["device_id"] = d.Id, ["machine_name"] = d.MachineName, ["connected"] = d.Socket is not null,
            ["revoked"] = d.Revoked, ["unpaired"] = d.Unpaired, ["websocket"] = d.WebSocketOn, ["jobs"] = d.JobsPathOn,
            ["log_quota_exceeded"] = d.LogQuotaExceeded, ["agent_version"] = d.AgentVersion, ["windows_version"] = d.WindowsVersion,
        })]));
    }
});

// Any of: revoked, websocket, jobs, log_quota_exceeded (bools), config (the DeviceConfig JSON).
app.MapPost("/_control/devices/{id}", async (string id, HttpRequest request) =>
{
    var body = await Body(request);
    Connection? close;
    lock (gate)
    {
        if (!devices.TryGetValue(id, out var device))
        {
            return Error(404, "no_such_device");
        }

        device.Revoked = body["revoked"]?.GetValue<bool>() ?? device.Revoked;
        device.WebSocketOn = body["websocket"]?.GetValue<bool>() ?? device.WebSocketOn;
        device.JobsPathOn = body["jobs"]?.GetValue<bool>() ?? device.JobsPathOn;
        device.LogQuotaExceeded = body["log_quota_exceeded"]?.GetValue<bool>() ?? device.LogQuotaExceeded;
        device.Config = body["config"]?.DeepClone().AsObject() ?? device.Config;
        close = device.Revoked || !device.WebSocketOn ? device.Socket : null;
    }

    await (close?.CloseAsync(WebSocketCloseStatus.PolicyViolation, body["revoked"]?.GetValue<bool>() == true ? "device_revoked" : "websocket_off")
        ?? Task.CompletedTask);
    return Results.NoContent();
});

// Body: printer, format, copies, document_b64, document_name, inline (the document in the job message).
app.MapPost("/_control/devices/{id}/jobs", async (string id, HttpRequest request) =>
{
    var body = await Body(request);
    Device? device;
    Job job;
    lock (gate)
    {
        if (!devices.TryGetValue(id, out device))
        {
            return Error(404, "no_such_device");
        }

        var jobId = nextJobId++;
        var signature = Secret();
        job = new Job(jobId, id, body["printer"]?.GetValue<string>() ?? "__auto__", body["format"]?.GetValue<string>() ?? "pdf",
            body["copies"]?.GetValue<int>() ?? 1, Convert.FromBase64String(body["document_b64"]?.GetValue<string>() ?? string.Empty),
            body["document_name"]?.GetValue<string>(), body["inline"]?.GetValue<bool>() ?? false, signature,
            $"/files/{jobId}?sig={signature}");
        jobs[jobId] = job;
    }

    await PushJobsAsync(device, job.Id);
    return Results.Json(new JsonObject { ["job_id"] = job.Id });
});

app.MapPost("/_control/devices/{id}/messages", async (string id, HttpRequest request) =>
{
    var text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    Connection? socket;
    lock (gate)
    {
        socket = devices.GetValueOrDefault(id)?.Socket;
    }

    if (socket is null)
    {
        return Error(404, "not_connected");
    }

    await socket.SendAsync(text);
    return Results.NoContent();
});

// Body: channel (default stable) and the feed entry (version, download_url, sha256, mandatory, notes, signature).
app.MapPost("/_control/updates", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        updates[body["channel"]?.GetValue<string>() ?? "stable"] = body;
    }

    return Results.NoContent();
});

// kind: printers, results, logs, heartbeats, hellos; device_id filters.
app.MapGet("/_control/reported/{kind}", (string kind, string? device_id) =>
{
    lock (gate)
    {
        return Results.Json(new JsonArray([.. reports
            .Where(r => (string?)r["kind"] == kind && (device_id is null || (string?)r["device_id"] == device_id))
            .Select(r => r.DeepClone())]));
    }
});

app.Run();

internal sealed record Pairing(string Id, string Code, string PollSecret, DateTimeOffset ExpiresAt, string MachineName)
{
    public Device? Device { get; set; }
}

internal sealed record Device(string Id, string Token, string MachineName)
{
    public string? CompanyName { get; init; }
    public bool Revoked { get; set; }
    public bool Unpaired { get; set; }
    public bool WebSocketOn { get; set; } = true;
    public bool JobsPathOn { get; set; } = true;
    public bool LogQuotaExceeded { get; set; }
    public JsonObject? Config { get; set; }
    public Connection? Socket { get; set; }
    public string? AgentVersion { get; set; }
    public string? WindowsVersion { get; set; }
}

internal sealed record Job(long Id, string DeviceId, string Printer, string Format, int Copies, byte[] Bytes,
    string? Name, bool Inline, string Signature, string DownloadUrl)
{
    public bool Claimed { get; set; }
    public bool Done { get; set; }
}

/// <summary>One device WebSocket: sends one at a time, receives whole text messages.</summary>
internal sealed class Connection(WebSocket socket)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    public WebSocket Socket => socket;

    public async Task SendAsync(string text)
    {
        await _send.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _send.Release();
        }
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string description)
    {
        await _send.WaitAsync();
        try
        {
            await socket.CloseOutputAsync(status, description, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _send.Release();
        }
    }

    /// <summary>The next whole text message; null once the peer closed.</summary>
    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }
    }
}
