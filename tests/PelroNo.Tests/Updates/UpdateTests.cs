using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;
using PelroNo.Core.Updates;
using PelroNo.Tests.Support;
using PelroNo.Windows;

namespace PelroNo.Tests.Updates;

public sealed class UpdateTests(StandInServer stand) : IClassFixture<StandInServer>, IDisposable
{
    /// <summary>
    /// Static, so every entry Entry() signs verifies against _signature in every test of the class.
    /// </summary>
    private static readonly (string Private, string Public) Key = UpdateSignature.GenerateKeyPair();
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(50_000);
    /// <summary>
    /// Trusts only the generated public key, not the pinned ones.
    /// </summary>
    private readonly UpdateSignature _signature = new([Key.Public]);
    private readonly Files _files = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("pelrono-updates-").FullName;
    private readonly HttpClient _http = new();
    private readonly Log _log = new();
    private readonly Activity _activity = new();
    private readonly List<string> _launched = [];

    /// <summary>
    /// Closing the listener also ends its ServeAsync loop; the recursive delete removes any
    /// downloaded package.
    /// </summary>
    public void Dispose()
    {
        _files.Dispose();
        _http.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Theory]
    [InlineData("signed", UpdateCheckState.UpdateAvailable)]
    [InlineData("unsigned", UpdateCheckState.Untrusted)]
    [InlineData("same", UpdateCheckState.UpToDate)]
    [InlineData("none", UpdateCheckState.FeedUnavailable)]
    [InlineData("failing", UpdateCheckState.Failed)]
    public async Task Checker_judges_the_feed_entry(string feed, UpdateCheckState expected)
    {
        // The stand-in server's feed (a paired client; unpaired it answers 401) and a static {channel} feed.
        var tokens = new InMemoryTokenStore();
        var api = stand.NewClient(tokens);
        if (feed != "failing") await stand.PairAsync(api, tokens);
        // Pilot defaults to 500. "failing" keeps it, the entry cases overwrite it, and "none" asks
        // for stable.json, which falls through to 404.
        _files.Set("/feed/pilot.json", 500, []);
        if (feed is not ("none" or "failing"))
        {
            // "same" offers 1.2 against the running 1.2.0, expected to count as equal; "1.3.0-rc1"
            // must rank above 1.2.0 despite its suffix.
            var entry = Entry(feed == "same" ? "1.2" : "1.3.0-rc1", Sha(Package), signed: feed != "unsigned");
            _files.Set("/feed/pilot.json", 200, JsonSerializer.SerializeToUtf8Bytes(entry, TorvedorJson.Options));
            var body = JsonSerializer.SerializeToNode(entry, TorvedorJson.Options)!.AsObject();
            body["channel"] = "pilot";
            await stand.PostAsync("_control/updates", body);
        }

        // Neither feed has a stable entry.
        var channel = feed == "none" ? UpdateChannel.Stable : UpdateChannel.Pilot;
        // Both sources must give the same verdict; a fresh checker per source starts its Changed
        // count at zero.
        foreach (IUpdateFeed source in new IUpdateFeed[] { new StaticUpdateFeed(_http, _files.Url + "feed/{channel}.json"), api })
        {
            var checker = new UpdateChecker(source, _signature, TimeProvider.System, "1.2.0");
            int changed = 0;
            checker.Changed += (_, _) => changed++;

            var status = await checker.CheckNowAsync(channel, CancellationToken.None);

            Assert.Equal(expected, status.State);
            Assert.Equal(expected, checker.Status.State);
            // Each check raises Changed exactly once, whatever its outcome.
            Assert.Equal(1, changed);
            Assert.Equal(feed == "failing", status.LastCheckFailed);
            // Only an available update carries a signature forward; the unsigned entry ends as
            // Untrusted without one.
            Assert.Equal(expected == UpdateCheckState.UpdateAvailable, status.Signature is not null);
        }
    }

    [Fact]
    public async Task Installer_in_auto_mode_and_idle_downloads_verifies_and_starts_the_silent_install()
    {
        // As the service joins it: SilentSetup starts msiexec, here the stand-in on PATH, which records the install.
        string record = Path.Combine(_dir, "msiexec.log");
        // Process-wide settings: the stub msiexec writes its record to this file, and prepending
        // its folder to PATH puts it ahead of any other msiexec.
        Environment.SetEnvironmentVariable("PELRONO_MSIEXEC_LOG", record);
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/msiexec"))
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var installer = Installer(UpdateMode.Auto, SilentSetup.Start);
        // No active jobs and an hour without activity counts as idle.
        _activity.LastActivityAt = DateTimeOffset.UtcNow.AddHours(-1);

        // RunAsync returns once a pass has started the install.
        await installer.RunAsync(() => Available(Sha(Package)), new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        // The stub runs as its own process and may write after RunAsync returns, so the file is
        // polled every 50 ms for up to 10 seconds.
        for (var stop = DateTime.UtcNow.AddSeconds(10); !File.Exists(record) && DateTime.UtcNow < stop; await Task.Delay(50)) { }
        // The package is saved as PelroNo-update.msi in _dir and handed over with its hash and the
        // quiet, no-restart switches.
        Assert.Equal($"install {Path.Combine(_dir, "PelroNo-update.msi")} sha256={Sha(Package)} /qn /norestart", File.ReadAllText(record).Trim());
        Assert.Empty(_log.Codes);
    }

    [Fact]
    public async Task Installer_waits_while_printing()
    {
        var installer = Installer(UpdateMode.Auto);
        // A running job gives Blocked; with no jobs but activity just now, WaitingForIdle. Neither
        // launches.
        _activity.ActiveJobs = 1;
        Assert.Equal(UpdateAttempt.Blocked, await installer.RunOnceAsync(Available(Sha(Package)), CancellationToken.None));
        _activity.ActiveJobs = 0;
        _activity.LastActivityAt = DateTimeOffset.UtcNow;
        Assert.Equal(UpdateAttempt.WaitingForIdle, await installer.RunOnceAsync(Available(Sha(Package)), CancellationToken.None));
        Assert.Empty(_launched);
    }

    [Fact]
    public async Task Installer_in_manual_mode_installs_only_after_a_request()
    {
        var installer = Installer(UpdateMode.Manual);
        var status = Available(Sha(Package));
        // Manual mode does nothing until asked, and a request without a signature is refused.
        Assert.Equal(UpdateAttempt.NotNeeded, await installer.RunOnceAsync(status, CancellationToken.None));
        Assert.False(installer.RequestInstall(status with { Signature = null }));

        Assert.True(installer.RequestInstall(status));

        Assert.Equal(UpdateAttempt.Started, await installer.RunOnceAsync(status, CancellationToken.None));
        Assert.Single(_launched);
    }

    [Fact]
    public async Task Wrong_hash_fails_with_UPD_001_and_backs_off()
    {
        var installer = Installer(UpdateMode.Auto);
        // The entry is signed over the hash of three bytes, so the signature passes but the
        // downloaded package's hash does not match. The second pass backs off without logging or
        // launching again.
        var status = Available(Sha([1, 2, 3]));

        Assert.Equal(UpdateAttempt.Failed, await installer.RunOnceAsync(status, CancellationToken.None));
        Assert.Equal(UpdateAttempt.Backoff, await installer.RunOnceAsync(status, CancellationToken.None));
        Assert.Equal([LogCodes.Upd001], _log.Codes);
        Assert.Empty(_launched);
    }

    [Fact]
    public void Failed_previous_install_logs_UPD_001_and_the_file_is_consumed()
    {
        string result = Path.Combine(_dir, "update-result.txt");
        // ApplyLastResult reads this recorded result, logs UPD-001 for it and deletes the file, so
        // the same result is not reported again.
        File.WriteAllText(result, "1603\r\n");

        Installer(UpdateMode.Auto).ApplyLastResult(result);

        Assert.Equal([LogCodes.Upd001], _log.Codes);
        Assert.False(File.Exists(result));
    }

    /// <summary>
    /// The default launch appends the installer's argument to _launched, so tests count starts
    /// without running anything.
    /// </summary>
    private UpdateInstaller Installer(UpdateMode? mode, Action<string>? launch = null) =>
        new(_http, _dir, () => mode, launch ?? _launched.Add, _log, _signature, _activity, TimeProvider.System);

    /// <summary>
    /// Lowercase hex, the form both the feed entries and the stub's record use.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private UpdateFeedEntry Entry(string version, string sha, bool signed = true)
    {
        string url = _files.Url + "pkg/PelroNo.msi";
        // Unsigned entries carry a null Signature; signed ones cover the version, URL, hash and a
        // false flag.
        return new(version, url, sha, Signature: signed ? UpdateSignature.Sign(version, url, sha, false, Key.Private) : null);
    }

    /// <summary>An available 2.0 update, the package served and the entry signed over <paramref name="sha"/>.</summary>
    private UpdateStatus Available(string sha)
    {
        // The real Package is served whatever sha says, so a mismatched sha exercises the
        // installer's hash check.
        _files.Set("/pkg/PelroNo.msi", 200, Package);
        var e = Entry("2.0", sha);
        return new UpdateStatus
        {
            State = UpdateCheckState.UpdateAvailable, LatestVersion = e.Version, DownloadUrl = e.DownloadUrl, Sha256 = e.Sha256, Signature = e.Signature,
        };
    }

    /// <summary>
    /// Keeps only the codes; parameters and details are dropped.
    /// </summary>
    private sealed class Log : IEventLog
    {
        public List<string> Codes { get; } = [];
        public void Write(string code, IReadOnlyDictionary<string, string>? parameters = null, string? details = null) => Codes.Add(code);
    }

    private sealed class Activity : IPrintActivity
    {
        public int ActiveJobs { get; set; }
        public DateTimeOffset? LastActivityAt { get; set; }
    }

    /// <summary>Serves set answers by path on 127.0.0.1; others are 404.</summary>
    private sealed class Files : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, (int Status, byte[] Body)> _answers = new();

        public Files()
        {
            // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind
            // the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The serve loop runs in the background; its task is not awaited.
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        public void Set(string path, int status, byte[] body) => _answers[path] = (status, body);

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Unset paths get 404 with an empty body.
                var (status, body) = _answers.GetValueOrDefault(context.Request.Url!.AbsolutePath, (404, []));
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                // Closing the response completes the request for the client.
                context.Response.Close();
            }
        }
    }
}
