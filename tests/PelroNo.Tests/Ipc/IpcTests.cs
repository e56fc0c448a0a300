/*
 * Runs the tray-service protocol over a named pipe whose name is unique per test instance, so
 * tests never share a server. IpcServer listens through WindowsPipe and answers from an
 * IAgentControl. IpcClient connects and receives an initial status, then gets status, log and job
 * events pushed by the server, plus replies to commands sent with SendAsync. Next turns the first
 * event of a kind into a task with a timeout, so it must be subscribed before the event can fire.
 * Cancelling _stop in Dispose ends every server and client a test started.
 */
using PelroNo.Core.Connection;
using PelroNo.Core.Discovery;
using PelroNo.Core.Ipc;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Status;
using PelroNo.Core.Updates;
using PelroNo.Windows;

namespace PelroNo.Tests.Ipc;

/// <summary>The tray-service pipe end to end, over a real named pipe per test.</summary>
public sealed class IpcTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 0, 0, TimeSpan.FromHours(1));

    private static readonly AgentStatus Sample = new()
    {
        MachineName = "PC-1",
        Connection = ConnectionState.Pairing,
        PairingCode = new PairingCode("123456", Now.AddMinutes(5)),
        Workstations = ["Front desk"],
        Update = new UpdateStatus { State = UpdateCheckState.UpdateAvailable, LatestVersion = "1.2.0" },
        Printers = [new PrinterView("p1", "Zebra", "USB001", "ZDesigner", PrinterLanguage.Zpl, true, PrinterLanguage.Zpl, PrinterState.Online, false)],
        GeneratedAt = Now,
    };

    /// <summary>
    /// Parameters mixes key casings, and the strict comparisons below require both keys to arrive
    /// exactly as written.
    /// </summary>
    private static readonly AgentLogEvent Log = new(Now, EventLevel.Warning, "PRN-001", "Printer offline", "Turn it on",
        Parameters: new Dictionary<string, string> { ["printer"] = "Zebra", ["somethingCamel"] = "x" });

    private static readonly JobView Job = new("j1", "label.zpl", "p1", "Zebra", JobOutcome.Printed, "",
        new Dictionary<string, string> { ["format"] = "zpl" }, Now, Now.AddSeconds(2));

    /// <summary>
    /// The first twelve hex characters of a GUID give each test instance its own pipe name.
    /// </summary>
    private readonly string _pipe = "pn-" + Guid.NewGuid().ToString("N")[..12];
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Every server token is linked to _stop, so this one cancel stops all servers and clients the
    /// test started.
    /// </summary>
    public void Dispose() => _stop.Cancel();

    [Fact]
    public async Task Status_log_and_job_are_pushed_to_every_client_and_history_is_answered()
    {
        var control = new TestControl();
        using var server = Serve(control);
        var (first, firstStatus) = Connect();
        var (second, secondStatus) = Connect();
        // Both clients must hold their first status before the change is raised, which proves both
        // are connected and subscribed.
        await Task.WhenAll(firstStatus, secondStatus);
        Assert.Equivalent(Sample, await firstStatus, strict: true);

        var changed = Next<AgentStatus>(h => second.StatusReceived += h);
        var log = Next<AgentLogEvent>(h => first.LogReceived += h);
        var job = Next<JobView>(h => first.JobReceived += h);
        // Raise fires a status, a log and a job event in turn. The second client seeing the status
        // while the first sees the log and job shows that each push reaches every connected
        // client.
        control.Raise(Sample with { MachineName = "PC-2" });
        Assert.Equal("PC-2", (await changed).MachineName);
        Assert.Equivalent(Log, await log, strict: true);
        Assert.Equivalent(Job, await job, strict: true);

        // The history commands answer from GetLogs and GetJobs, not from the events pushed
        // earlier.
        Assert.Equivalent(new[] { Log }, (await first.SendAsync(IpcCommands.GetLogs)).Logs, strict: true);
        Assert.Equivalent(new[] { Job }, (await second.SendAsync(IpcCommands.GetJobs)).Jobs, strict: true);
    }

    /// <summary>
    /// TestControl throws for every command except TestPrint. The reply then carries Ok false and
    /// IpcErrors.Failed, not the exception's own message.
    /// </summary>
    [Theory]
    [InlineData(IpcCommands.TestPrint, true, null)]
    [InlineData(IpcCommands.CheckUpdates, false, IpcErrors.Failed)] // the control throws
    public async Task Command_reaches_ExecuteAsync_with_caller_admin_flag(string command, bool ok, string? error)
    {
        var control = new TestControl();
        using var server = Serve(control);
        var (client, status) = Connect();
        await status;

        IpcFrame reply = await client.SendAsync(command, "p1");

        Assert.Equal((IpcFrameTypes.Reply, ok, error), (reply.Type, reply.Ok, reply.Error));
        // The control sees the command name and the printer id exactly as the client sent them.
        Assert.Equal((command, "p1"), (control.Command?.Command, control.Command?.PrinterId));
        // Off Windows the caller counts as an administrator when it runs as root.
        Assert.Equal(Environment.UserName == "root", control.Caller?.IsAdministrator);
    }

    [Fact]
    public async Task Without_server_service_unavailable_then_reconnects_when_server_comes_back()
    {
        // A 50 ms reconnect delay keeps the reconnect checks below well inside Next's ten-second
        // timeout.
        var client = new IpcClient(IpcClient.NamedPipe(_pipe), new IpcClientOptions { ReconnectDelay = TimeSpan.FromMilliseconds(50) });
        var up = Next<bool>(h => client.ConnectionChanged += h);
        _ = client.RunAsync(_stop.Token);

        // With no server listening, SendAsync answers with ServiceUnavailable instead of throwing
        // or waiting.
        IpcFrame reply = await client.SendAsync(IpcCommands.Unpair);
        Assert.Equal((false, IpcErrors.ServiceUnavailable), (reply.Ok, reply.Error));

        var server = Serve(new StaticAgentControl(Sample));
        Assert.True(await up);
        // The handler for the drop is attached only after the connect was seen, so it cannot
        // complete on the earlier true.
        var down = Next<bool>(h => client.ConnectionChanged += h);
        // Cancelling only this server's linked source drops the connection while the client keeps
        // running.
        server.Cancel();
        Assert.False(await down);

        // The restarted server uses the same pipe name, and the client reconnects by itself and
        // receives a fresh status.
        var again = Next<AgentStatus>(h => client.StatusReceived += h);
        using var restarted = Serve(new StaticAgentControl(Sample));
        await again;
        Assert.True(client.IsConnected);
    }

    private CancellationTokenSource Serve(IAgentControl control)
    {
        // The linked source lets a test stop one server alone, while Dispose can still stop them
        // all.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        _ = new IpcServer(WindowsPipe.CreateListener(_pipe), control).RunAsync(stop.Token);
        return stop;
    }

    private (IpcClient Client, Task<AgentStatus> FirstStatus) Connect()
    {
        var client = new IpcClient(IpcClient.NamedPipe(_pipe));
        var status = Next<AgentStatus>(h => client.StatusReceived += h);
        _ = client.RunAsync(_stop.Token);
        return (client, status);
    }

    private static Task<T> Next<T>(Action<EventHandler<T>> subscribe)
    {
        // RunContinuationsAsynchronously keeps awaiting code off the thread raising the event.
        // TrySetResult ignores later events, and WaitAsync fails the test after ten seconds.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, value) => next.TrySetResult(value));
        return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private sealed class TestControl : IAgentControl
    {
        /// <summary>
        /// Starts as Sample, so GetStatus returns Sample until Raise swaps in another status.
        /// </summary>
        private AgentStatus _status = Sample;

        /// <summary>
        /// Command and Caller keep the last command passed to ExecuteAsync, so tests can check what
        /// reached the control.
        /// </summary>
        public IpcFrame? Command { get; private set; }
        public IpcCaller? Caller { get; private set; }

        public event EventHandler? StatusChanged;
        public event EventHandler<AgentLogEvent>? LogWritten;
        public event EventHandler<JobView>? JobFinished;

        public void Raise(AgentStatus status)
        {
            _status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
            LogWritten?.Invoke(this, Log);
            JobFinished?.Invoke(this, Job);
        }

        public AgentStatus GetStatus() => _status;
        public IReadOnlyList<AgentLogEvent> GetLogs() => [Log];
        public IReadOnlyList<JobView> GetJobs() => [Job];

        public Task<IpcCommandResult> ExecuteAsync(IpcFrame command, IpcCaller caller, CancellationToken cancellationToken)
        {
            (Command, Caller) = (command, caller);
            // The failing branch throws before any task is returned, so the server has to handle a
            // synchronous throw from ExecuteAsync.
            return command.Command == IpcCommands.TestPrint
                ? Task.FromResult(IpcCommandResult.Success)
                : throw new InvalidOperationException("raw detail");
        }
    }
}
