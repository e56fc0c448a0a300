using System.Collections.Concurrent;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Tests.Support;
using PelroNo.Windows;

namespace PelroNo.Tests.Pairing;

public sealed class PairingTests(StandInServer stand) : IClassFixture<StandInServer>, IDisposable
{
    /// <summary>
    /// Short intervals keep polling and retries within the tests' waits.
    /// </summary>
    private static readonly PairingOptions Fast = new() { PollInterval = TimeSpan.FromMilliseconds(50), RetryDelay = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Every service run in a test is cancelled after 30 seconds at most.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));
    private readonly Events _events = new();

    [Fact]
    public async Task The_code_is_shown_and_once_approved_the_credentials_are_kept()
    {
        // The file sits in a folder that does not exist yet, under a fresh name per run.
        var file = Path.Combine(Path.GetTempPath(), "pelrono-" + Guid.NewGuid().ToString("N"), "device.dat");
        var store = new DpapiTokenStore(file);
        var service = NewService(stand, store);
        var changes = 0;
        service.Changed += (_, _) => Interlocked.Increment(ref changes);
        var run = service.RunAsync(_stop.Token);

        await Until(() => service.CurrentCode is not null);
        var code = service.CurrentCode!;
        // The Date header has whole seconds and Kestrel renews it once a second.
        Assert.InRange(code.RemainingAt(DateTimeOffset.UtcNow), TimeSpan.FromMinutes(9.9), TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(3));

        await stand.PostAsync($"_control/pairings/{code.Code}/approve", new { company_name = "ACME" });
        var credentials = await run;
        Assert.Equal("ACME", credentials.CompanyName);
        Assert.Null(service.CurrentCode);
        // Two changes: the code is shown, then cleared on approval.
        Assert.Equal(2, changes);
        Assert.Contains(LogCodes.Pair001, _events.Codes);
        // A new store instance reading the file must return the same credentials.
        Assert.Equal(credentials, new DpapiTokenStore(file).Load());

        store.Delete();
        Assert.Null(new DpapiTokenStore(file).Load());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_expired_code_or_a_request_gives_a_new_code(bool expire)
    {
        // The fixture server is shared by the class, so the code lifetime is set back to 600
        // seconds in the finally block.
        await stand.PostAsync("_control/pairing", new { code_lifetime_seconds = expire ? 1 : 600 });
        try
        {
            var service = NewService(stand, new InMemoryTokenStore());
            _ = service.RunAsync(_stop.Token);
            await Until(() => service.CurrentCode is not null);
            var first = service.CurrentCode;
            if (!expire)
            {
                service.RequestNewCode();
            }

            // A new instance is required, even if the code text were the same.
            await Until(() => service.CurrentCode is { } code && !ReferenceEquals(code, first));
            // AUTH-001 is logged only when the code expired, not when a new one was requested.
            Assert.Equal(expire, _events.Codes.Contains(LogCodes.Auth001));
        }
        finally
        {
            await stand.PostAsync("_control/pairing", new { code_lifetime_seconds = 600 });
        }
    }

    [Fact]
    public async Task With_the_server_down_it_is_unreachable_and_pairing_goes_on_when_it_is_back()
    {
        // This test stops its server, so it starts its own instead of the shared fixture.
        var server = await StandInServer.StartAsync();
        try
        {
            server.Stop();
            var tokens = new InMemoryTokenStore();
            var service = NewService(server, tokens);
            var run = service.RunAsync(_stop.Token);
            await Until(() => !service.ServerReachable);
            Assert.Null(service.CurrentCode);

            await server.RestartAsync();
            await Until(() => service is { ServerReachable: true, CurrentCode: not null });
            await server.PostAsync($"_control/pairings/{service.CurrentCode!.Code}/approve");
            Assert.Equal(await run, tokens.Load());
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    [Fact]
    public void The_install_id_is_kept_and_the_logs_folder_is_owner_only()
    {
        // A root already set in the environment is kept. The variable is process-wide, so other
        // tests see it too.
        if (Environment.GetEnvironmentVariable(AgentPaths.RootVariable) is null)
        {
            Environment.SetEnvironmentVariable(AgentPaths.RootVariable, Path.Combine(Path.GetTempPath(), "pelrono-" + Guid.NewGuid().ToString("N")));
        }

        Assert.Equal(AgentPaths.LoadOrCreateInstallId(), AgentPaths.LoadOrCreateInstallId());
        if (!OperatingSystem.IsWindows())
        {
            // The logs folder must end up with mode 0700: read, write and execute for the owner
            // only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
                File.GetUnixFileMode(AgentPaths.EnsureAdminOnlyDirectory(AgentPaths.Logs)));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }

    private PairingService NewService(StandInServer server, ITokenStore tokens) =>
        new(server.NewClient(tokens), tokens, _events, TimeProvider.System,
            () => new PairingRequest("PC-TEST", "10.0.19045", "1.2.3", Guid.NewGuid()), Fast);

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms and fails after 15 seconds.
        for (var stop = DateTime.UtcNow.AddSeconds(15); !condition(); await Task.Delay(20))
        {
            Assert.True(DateTime.UtcNow < stop, "The condition did not come true in time.");
        }
    }

    private sealed class Events : IEventLog
    {
        public ConcurrentQueue<string> Codes { get; } = new();

        public void Write(string code, IReadOnlyDictionary<string, string>? parameters = null, string? details = null) =>
            Codes.Enqueue(code);
    }
}
