using System.Diagnostics;
using System.Text.Json.Nodes;
using PelroNo.Core.Connection;
using PelroNo.Core.Ipc;
using PelroNo.Core.Status;
using PelroNo.Core.Updates;
using PelroNo.Tests.Support;

namespace PelroNo.Tests.Service;

/// <summary>The real service process, driven over its pipe as the tray drives it, on the stand-ins.</summary>
public sealed class ServiceTests
{
    /// <summary>
    /// Fed to the service through PELRONO_WMI_PRINTERS. Print to PDF is expected skipped, so two
    /// printers register.
    /// </summary>
    private const string Printers = """
        [ { "Name": "Office Laser", "PortName": "USB001", "DriverName": "HP LaserJet", "Default": true },
          { "Name": "ZDesigner GK420d", "PortName": "USB002", "DriverName": "ZDesigner GK420d" },
          { "Name": "Microsoft Print to PDF", "PortName": "PORTPROMPT:", "DriverName": "Microsoft Print To PDF" } ]
        """;

    [Theory]
    [InlineData("", "server_missing")]
    [InlineData("http://print.example.com", "server_insecure")]
    public async Task Without_a_usable_server_it_starts_inert(string server, string error)
    {
        await using var run = await ServiceRun.StartAsync(server);
        var status = await run.StatusAsync(s => s.ConfigError is not null);
        Assert.Equal(error, status.ConfigError);
        Assert.Equal(IpcErrors.Failed, (await run.Client.SendAsync(IpcCommands.NewCode)).Error);
    }

    [Fact]
    public async Task It_pairs_reports_prints_and_unpairs()
    {
        var server = await StandInServer.StartAsync();
        try
        {
            await PairReportPrintUnpairAsync(server);
        }
        finally
        {
            server.Stop();
        }
    }

    private static async Task PairReportPrintUnpairAsync(StandInServer server)
    {
        await using var run = await ServiceRun.StartAsync(server.BaseUri.ToString());

        var code = (await run.StatusAsync(s => s.PairingCode is not null)).PairingCode!.Code;
        // A requested new code must differ from the one shown, so the wait below looks for a
        // different code.
        Assert.True((await run.Client.SendAsync(IpcCommands.NewCode)).Ok);
        code = (await run.StatusAsync(s => s.PairingCode is { } c && c.Code != code)).PairingCode!.Code;
        await server.PostAsync($"_control/pairings/{code}/approve", new { company_name = "ACME" });
        var status = await run.StatusAsync(s => s.Paired && s.Connection == ConnectionState.Online);
        var laser = status.Printers.Single(p => p.Name == "Office Laser").Id;
        Assert.Equal("Microsoft Print to PDF", Assert.Single(status.Skipped).Name);

        var printers = await Until(() => server.GetAsync("_control/reported/printers"), r => r!.AsArray().Count > 0);
        // Only the two registered printers are reported; the skipped one is left out.
        Assert.Equal(2, printers![0]!["body"]!["printers"]!.AsArray().Count);

        await server.PostAsync($"_control/devices/{status.DeviceId}/jobs",
            new { printer = "ZDesigner GK420d", format = "zpl", document_b64 = Convert.ToBase64String("^XA^FDhi^XZ"u8.ToArray()) });
        var results = await Until(() => server.GetAsync("_control/reported/results"), r => r!.AsArray().Count > 0);
        Assert.Equal("printed", (string?)results![0]!["body"]!["status"]);
        // The ZPL reaches the spool folder byte for byte.
        Assert.Equal("^XA^FDhi^XZ", File.ReadAllText(Directory.GetFiles(Path.Combine(run.Spool, "ZDesigner GK420d"), "*.raw").Single()));

        // The server's messages: config.updated, printers.refresh, update.available (the pinned key
        // trusts no build of this stand-in's feed).
        var device = $"_control/devices/{status.DeviceId}";
        await server.PostAsync(device, new { config = new { name = "Front desk" } });
        await server.PostAsync(device + "/messages", """{"type":"config.updated"}""");
        // Waiting for the new name shows that config.updated was fetched and applied.
        await run.StatusAsync(s => s.DeviceName == "Front desk");
        // A config this agent cannot read (a channel it does not know) keeps the one held and the
        // socket: a job sent afterwards prints, with no new hello.
        var hellos = (await server.GetAsync("_control/reported/hellos"))!.AsArray().Count;
        await server.PostAsync(device, new { config = new { name = "Back office", update_channel = "beta" } });
        await server.PostAsync(device + "/messages", """{"type":"config.updated"}""");
        // The pause gives the service time to handle the unreadable config before the job is sent.
        await Task.Delay(1000);
        await server.PostAsync(device + "/jobs", new { printer = "ZDesigner GK420d", format = "zpl", document_b64 = Convert.ToBase64String("^XA^XZ"u8.ToArray()) });
        results = await Until(() => server.GetAsync("_control/reported/results"), r => r!.AsArray().Count > 1);
        Assert.Equal("printed", (string?)results![1]!["body"]!["status"]);
        // The same hello count shows the socket was never reopened.
        Assert.Equal(hellos, (await server.GetAsync("_control/reported/hellos"))!.AsArray().Count);
        Assert.Equal("Front desk", (await run.StatusAsync(s => s.Connection == ConnectionState.Online)).DeviceName);
        // The ZDesigner queue moves to USB003; printers.refresh must pick up the changed port.
        File.WriteAllText(Path.Combine(run.Root, "printers.json"), Printers.Replace("USB002", "USB003"));
        await server.PostAsync(device + "/messages", """{"type":"printers.refresh"}""");
        await run.StatusAsync(s => s.Printers.Any(p => p.Port == "USB003"));
        await server.PostAsync("_control/updates", new { version = "9.9.9", download_url = "/files/x.msi", sha256 = new string('0', 64) });
        // An all-zero hash with a feed the pinned key does not sign must leave the update
        // Untrusted.
        await server.PostAsync(device + "/messages", """{"type":"update.available","version":"9.9.9","mandatory":false}""");
        await run.StatusAsync(s => s.Update is { State: UpdateCheckState.Untrusted, LatestVersion: "9.9.9" });

        // The tray writes the test's result on the printer row: no status (which rebuilds the rows)
        // comes between the test job's frame and the reply.
        var frames = new List<string>();
        run.Client.StatusReceived += (_, _) => { lock (frames) frames.Add("status"); };
        run.Client.JobReceived += (_, j) => { lock (frames) frames.Add(j.JobId); };
        Assert.True((await run.Client.SendAsync(IpcCommands.TestPrint, laser)).Ok);
        // Test-print job ids start with "test-", and that frame must be the last one before the
        // reply.
        lock (frames) Assert.StartsWith("test-", frames.LastOrDefault());
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.Spool, "Office Laser"), "*.pgm"));
        Assert.True((await run.Client.SendAsync(IpcCommands.RefreshPrinters)).Ok);
        // Three jobs: the two ZPL jobs and the test print.
        Assert.Equal(3, (await run.Client.SendAsync(IpcCommands.GetJobs)).Jobs!.Count);
        Assert.Contains((await run.Client.SendAsync(IpcCommands.GetLogs)).Logs!, e => e.Code == "PAIR-001");

        Assert.True((await run.Client.SendAsync(IpcCommands.Unpair)).Ok);
        await run.StatusAsync(s => !s.Paired && s.PairingCode is not null);
        // The server must see the device marked unpaired after the Unpair command.
        Assert.True((bool?)(await Until(() => server.GetAsync("_control/devices"), d => (bool?)d![0]!["unpaired"] == true))![0]!["unpaired"]);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.Root, "logs"), "*.log"));
    }

    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // After 30 seconds the last value is returned anyway; callers assert on it.
        for (var stop = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            var value = await read();
            if (done(value) || DateTime.UtcNow > stop)
                return value;
        }
    }

    private sealed class ServiceRun : IAsyncDisposable
    {
        private readonly Process _process;
        private readonly CancellationTokenSource _stop = new();
        private AgentStatus? _status;

        private ServiceRun(string server)
        {
            Root = Directory.CreateTempSubdirectory("pelrono-service-").FullName;
            Spool = Path.Combine(Root, "spool");
            File.WriteAllText(Path.Combine(Root, "printers.json"), Printers);
            foreach (var name in new[] { "Office Laser", "ZDesigner GK420d" })
                Directory.CreateDirectory(Path.Combine(Spool, name));
            // Uses the host that runs the tests when DOTNET_HOST_PATH is set, otherwise dotnet
            // from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { StandInServer.BuiltDll("PelroNo.Service", "PelroNo.Service.dll") },
                Environment =
                {
                    ["PelroNo__Server"] = server,
                    ["PELRONO_ROOT"] = Root,
                    ["PELRONO_SPOOL_DIR"] = Spool,
                    ["PELRONO_WMI_PRINTERS"] = Path.Combine(Root, "printers.json"),
                },
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            _process = Process.Start(start)!;
            // Output is drained so the child never blocks on a full stdout pipe.
            _process.OutputDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            // The service creates its pipe only after it starts, so the client retries every 100
            // ms until then.
            Client = new IpcClient(IpcClient.NamedPipe("PelroNo.Agent.v1"), new IpcClientOptions { ReconnectDelay = TimeSpan.FromMilliseconds(100) });
            // Only the latest pushed status is kept; StatusAsync polls it.
            Client.StatusReceived += (_, s) => _status = s;
            _ = Client.RunAsync(_stop.Token);
        }

        public string Root { get; }

        public string Spool { get; }

        public IpcClient Client { get; }

        public static Task<ServiceRun> StartAsync(string server) => Task.FromResult(new ServiceRun(server));

        public async Task<AgentStatus> StatusAsync(Func<AgentStatus, bool> done)
        {
            // Polls every 200 ms for up to 30 seconds, then the assert below reports the last
            // status seen.
            var status = await Until(() => Task.FromResult(_status), s => s is not null && done(s));
            Assert.True(status is not null && done(status), "status not reached: " + status);
            return status;
        }

        public async ValueTask DisposeAsync()
        {
            await _stop.CancelAsync();
            // The process tree is killed and awaited before Root is deleted, since the service
            // works in that folder.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
            Directory.Delete(Root, recursive: true);
        }
    }
}
