using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using PelroNo.Core.Agent;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Discovery;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;
using PelroNo.Pdf;
using PelroNo.Tests.Jobs;
using PelroNo.Tests.Support;
using PelroNo.Windows;

namespace PelroNo.Tests.Connection;

public sealed class DeviceConnectionTests(StandInServer stand) : IClassFixture<StandInServer>
{
    private static readonly AgentIdentity Identity = new("1.2.3", "10.0.19045");
    /// <summary>
    /// These short intervals keep heartbeats, fallback polling, reconnect backoff and retry grace
    /// in the millisecond range, so each test settles well inside Until's 20 second limit.
    /// </summary>
    private static readonly DeviceConnectionOptions Options = new()
    {
        AgentVersion = Identity.AgentVersion,
        HeartbeatInterval = TimeSpan.FromMilliseconds(100),
        FallbackPollInterval = TimeSpan.FromMilliseconds(100),
        MaxReconnectDelay = TimeSpan.FromMilliseconds(200),
        RetryGracePeriod = TimeSpan.FromMilliseconds(300),
    };

    [Fact]
    public async Task Online_hello_heartbeats_messages_to_the_handler_and_a_pushed_job_with_its_result()
    {
        await using var agent = await StartAsync();
        await Until(() => agent.Connection.State == ConnectionState.Online);
        var hello = (await Reported(agent, "hellos"))[0]!["body"]!;
        // The capabilities are compared as serialized JSON, so their order matters. The hash must
        // equal the one the monitor holds after the refresh in StartAsync.
        Assert.Equal(("1.2.3", agent.Printers.PrintersHash, "[\"print.pdf\",\"print.zpl\",\"print.epl\"]"),
            (hello["agent_version"]!.ToString(), hello["printers_hash"]!.ToString(), hello["capabilities"]!.ToJsonString()));

        await stand.PostAsync($"_control/devices/{agent.Id}/messages", """{"type":"test.print","printer_id":"p1"}""");
        var jobId = await QueueJobAsync(agent, inline: true);

        Assert.Equal("printed", (await ResultAsync(agent, jobId, "ws"))["status"]!.ToString());
        // Exactly one .raw file in the agent's queue means the job reached the spooler once.
        Assert.Single(Spool.Files(agent.Queue, "*.raw"));
        // The stand-in answers hello with config.updated.
        await Until(() => agent.Messages.OfType<ConfigUpdatedMessage>().Any() && agent.Messages.Contains(new TestPrintMessage("p1")));
        await Until(async () => (await Reported(agent, "heartbeats")).Count > 0);
        // The agent lists a single printer, so the first heartbeat carries exactly one status, and
        // its id must match the monitor's.
        var printer = Assert.Single((await Reported(agent, "heartbeats"))[0]!["body"]!["printers"]!.AsArray())!;
        Assert.Equal(agent.Printers.PrinterStatuses[0].Id, printer["id"]!.ToString());
    }

    [Fact]
    public async Task Without_the_socket_pending_jobs_are_claimed_printed_and_posted_until_the_jobs_path_is_gone()
    {
        // The switch is set before the connection starts, so every handshake answers 503 and the
        // agent has to work over the jobs path.
        await using var agent = await StartAsync(new { websocket = false });
        var jobId = await QueueJobAsync(agent, inline: false);

        // Here "http" means the result came by POST to the result endpoint and not over a socket.
        Assert.Equal("printed", (await ResultAsync(agent, jobId, "http"))["status"]!.ToString());
        Assert.Single(Spool.Files(agent.Queue, "*.raw"));
        Assert.Equal(ConnectionState.Fallback, agent.Connection.State);
        Assert.True(agent.Connection.JobsAvailable);

        // With jobs off, the pending and claim endpoints answer 404, and the connection is
        // expected to turn JobsAvailable off.
        await stand.PostAsync($"_control/devices/{agent.Id}", new { jobs = false });
        await Until(() => !agent.Connection.JobsAvailable);
    }

    [Fact]
    public async Task Revoked_device_loses_its_credentials_and_the_run_returns()
    {
        await using var agent = await StartAsync();
        await Until(() => agent.Connection.State == ConnectionState.Online);

        await stand.PostAsync($"_control/devices/{agent.Id}", new { revoked = true });

        // RunAsync is expected to end by itself on revocation. WaitAsync throws a TimeoutException
        // if the run has not ended within 20 seconds.
        await agent.Run.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(ConnectionState.Revoked, agent.Connection.State);
        // Load gives null once the stored credentials have been cleared.
        Assert.Null(agent.Tokens.Load());
        Assert.Contains(LogCodes.Auth002, agent.Codes);
    }

    [Fact]
    public async Task Server_gone_is_unreachable_with_NET_001_and_reachable_again_when_back()
    {
        using var relay = new Relay(stand.Port);
        relay.Start();
        await using var agent = await StartAsync(via: TorvedorServer.Create($"http://127.0.0.1:{relay.Port}/"));
        await Until(() => agent.Connection.State == ConnectionState.Online);

        relay.Stop();
        await Until(() => !agent.Connection.ServerReachable && agent.Codes.Contains(LogCodes.Net001));

        // Start binds the same port again, so the agent's server address stays valid.
        relay.Start();
        await Until(() => agent.Connection.ServerReachable && agent.Connection.State == ConnectionState.Online);
    }

    [Fact]
    public async Task A_result_that_could_not_be_sent_is_delivered_after_the_reconnect()
    {
        // The wrapper counts one failure across all the sockets it wraps, so the socket made by
        // the reconnect sends the result normally.
        var sockets = new FailFirstResult(new ClientWebSocketFactory { Identity = Identity });
        await using var agent = await StartAsync(sockets: sockets);
        await Until(() => agent.Connection.State == ConnectionState.Online);

        var jobId = await QueueJobAsync(agent, inline: true);

        Assert.Equal("printed", (await ResultAsync(agent, jobId, "ws"))["status"]!.ToString());
        Assert.True(sockets.Failed);
        // One .raw file means the job was printed once, even though its first result was lost.
        Assert.Single(Spool.Files(agent.Queue, "*.raw"));
    }

    private async Task<Agent> StartAsync(object? device = null, TorvedorServer? via = null, IDeviceSocketFactory? sockets = null)
    {
        var agent = new Agent();
        agent.Id = (await stand.PairAsync(stand.NewClient(agent.Tokens), agent.Tokens)).DeviceId;
        if (device is not null)
        {
            await stand.PostAsync($"_control/devices/{agent.Id}", device);
        }

        var server = via ?? stand.Server;
        var api = new TorvedorApiClient(new HttpClient(), server, agent.Tokens, TimeProvider.System, Identity, new HttpClient());
        // The refresh runs first so that the printer list and its hash exist before the connection
        // starts.
        await agent.Printers.RefreshAsync(default);
        agent.Connection = new DeviceConnection(api, server, agent.Tokens, sockets ?? new ClientWebSocketFactory { Identity = Identity },
            new JobPipeline(new WindowsPrintBackend(new PdfiumRenderer()), api, agent.Printers, TimeProvider.System),
            agent.Printers, agent, TimeProvider.System, Options);
        agent.Run = agent.Connection.RunAsync(agent, agent.Stop.Token);
        return agent;
    }

    // Inline, the job message is longer than one socket read.
    private async Task<string> QueueJobAsync(Agent agent, bool inline) =>
        (await stand.PostAsync($"_control/devices/{agent.Id}/jobs", new
        {
            printer = agent.Queue, format = "zpl", inline,
            document_b64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("^XA^FD" + new string('x', 40_000) + "^FS^XZ")),
        }))!["job_id"]!.ToString();

    private async Task<JsonArray> Reported(Agent agent, string kind) =>
        (await stand.GetAsync($"_control/reported/{kind}?device_id={agent.Id}"))!.AsArray();

    /// <summary>
    /// Polls the results reports until one for this job id has arrived by the given path ("ws" or
    /// "http"), then returns its body.
    /// </summary>
    private async Task<JsonNode> ResultAsync(Agent agent, string jobId, string via)
    {
        JsonNode? result = null;
        await Until(async () => (result = (await Reported(agent, "results"))
            .FirstOrDefault(r => (string?)r!["via"] == via && r["body"]!["job_id"]!.ToString() == jobId)?["body"]) is not null);
        return result!;
    }

    private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>
    /// The condition is checked first and then every 50 ms. Once 20 seconds have passed, an unmet
    /// condition fails the assertion and ends the test.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var stop = DateTime.UtcNow.AddSeconds(20); !await condition(); await Task.Delay(50))
        {
            Assert.True(DateTime.UtcNow < stop, "Timed out waiting.");
        }
    }

    /// <summary>A paired agent's side: credentials, event log, handler, one spooler stand-in printer.</summary>
    private sealed class Agent : IEventLog, IDeviceCommandHandler, IPrinterSource, IAsyncDisposable
    {
        /// <summary>
        /// DisposeAsync cancels this token to end RunAsync.
        /// </summary>
        public readonly CancellationTokenSource Stop = new();
        public readonly InMemoryTokenStore Tokens = new();
        public readonly ConcurrentQueue<string> Codes = new();
        public readonly ConcurrentQueue<DeviceMessage> Messages = new();
        /// <summary>
        /// Each agent adds its own queue. Its name is both the printer that ListAsync reports and
        /// the printer that queued jobs target.
        /// </summary>
        public readonly string Queue = Spool.AddPrinter();
        public readonly PrinterMonitor Printers;
        public DeviceConnection Connection = null!;
        public Task Run = Task.CompletedTask;
        public string Id = "";

        public Agent() => Printers = new PrinterMonitor(this, new PrinterScanner());

        /// <summary>
        /// Only the code is kept, and the tests assert on codes such as Net001 and Auth002.
        /// </summary>
        public void Write(string code, IReadOnlyDictionary<string, string>? parameters = null, string? details = null) => Codes.Enqueue(code);

        public Task HandleAsync(DeviceMessage message, CancellationToken cancellationToken)
        {
            Messages.Enqueue(message);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<PrinterInfo>> ListAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<PrinterInfo>>([new PrinterInfo(Queue, "USB001", "ZDesigner ZD421")]);

        public async ValueTask DisposeAsync()
        {
            await Stop.CancelAsync();
            // Suppressing exceptions lets a run that failed or was cancelled end without making
            // the dispose fail.
            await Run.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    /// <summary>Sockets whose first job.result send fails, dropping the connection.</summary>
    private sealed class FailFirstResult(IDeviceSocketFactory inner) : IDeviceSocketFactory
    {
        /// <summary>
        /// This is 0 until the first job.result send has failed and 1 after that. Every socket this
        /// factory wraps shares it.
        /// </summary>
        private int _failed;

        public bool Failed => _failed == 1;

        public async Task<IDeviceSocket> ConnectAsync(Uri uri, string authorization, CancellationToken cancellationToken) =>
            new Socket(this, await inner.ConnectAsync(uri, authorization, cancellationToken));

        private sealed class Socket(FailFirstResult owner, IDeviceSocket inner) : IDeviceSocket
        {
            public Task SendTextAsync(string text, CancellationToken cancellationToken)
            {
                // Interlocked.Exchange does the check and the set in one step, so exactly one send
                // fails even if two sockets race.
                if (text.Contains("\"job.result\"") && Interlocked.Exchange(ref owner._failed, 1) == 0)
                {
                    // Aborting the real socket makes the whole connection drop, not just this one
                    // send.
                    inner.Abort();
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
                }

                return inner.SendTextAsync(text, cancellationToken);
            }

            public Task<SocketReceiveResult> ReceiveAsync(CancellationToken cancellationToken) => inner.ReceiveAsync(cancellationToken);

            public void Abort() => inner.Abort();

            public ValueTask DisposeAsync() => inner.DisposeAsync();
        }
    }

    /// <summary>A loopback TCP relay to the stand-in: stopped, the server is gone without losing its state.</summary>
    private sealed class Relay(int target) : IDisposable
    {
        private readonly List<IDisposable> _open = [];

        public int Port { get; private set; }

        public void Start()
        {
            // Port is 0 on the first start, so the system picks one, and later starts reuse it.
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Track(listener);
            // Ends with an exception once stopped.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Every accepted client and its upstream are tracked, so Stop cuts live
                    // connections and not only the listener.
                    var client = Track(await listener.AcceptTcpClientAsync());
                    var upstream = Track(new TcpClient());
                    await upstream.ConnectAsync(IPAddress.Loopback, target);
                    // When one direction ends, the other side's client is disposed, which ends the
                    // opposite copy as well.
                    _ = client.GetStream().CopyToAsync(upstream.GetStream()).ContinueWith(_ => upstream.Dispose());
                    _ = upstream.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
                }
            });
        }

        public void Stop()
        {
            lock (_open)
            {
                // Disposing the listener makes the accept loop throw and end, and disposing the
                // clients breaks open connections, so the agent's socket drops.
                _open.ForEach(d => d.Dispose());
                _open.Clear();
            }
        }

        public void Dispose() => Stop();

        private T Track<T>(T item) where T : IDisposable
        {
            lock (_open)
            {
                _open.Add(item);
            }

            return item;
        }
    }
}
