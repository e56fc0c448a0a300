using System.Globalization;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;
using PelroNo.Tests.Support;

namespace PelroNo.Tests.Logs;

public sealed class EventLogTests(StandInServer stand) : IClassFixture<StandInServer>
{
    private static readonly Dictionary<string, string> Zebra = new() { [LogParameters.Printer] = "Zebra GK420" };

    /// <summary>Answers each upload with the next scripted answer (the last one repeats) and keeps the batches.</summary>
    private sealed class ScriptedSender(params Func<LogPostResult>[] answers) : ILogSender
    {
        public List<IReadOnlyList<LogEventDto>> Batches { get; } = [];

        public Task<LogPostResult> PostLogsAsync(IReadOnlyList<LogEventDto> events, CancellationToken cancellationToken)
        {
            // The lock keeps the Add and the count it is read with together when uploads overlap.
            lock (Batches)
            {
                Batches.Add(events);
                // Count is already 1-based after the Add; Min clamps it so the last answer
                // repeats. With two answers, the third call gets the second.
                return Task.FromResult(answers[Math.Min(Batches.Count, answers.Length) - 1]());
            }
        }
    }

    /// <summary>
    /// The local zone is UTC, so the day files are named by the UTC date.
    /// </summary>
    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    [Theory]
    [InlineData("pl-PL", "Drukarka Zebra GK420 jest wyłączona lub niedostępna.")]
    [InlineData("en-US", "Printer Zebra GK420 is offline.")]
    public async Task Event_reaches_recent_written_and_the_server_with_catalogue_texts(string culture, string message)
    {
        var tokens = new InMemoryTokenStore();
        var api = stand.NewClient(tokens);
        var device = (await stand.PairAsync(api, tokens)).DeviceId;
        var shipper = new LogShipper(api, TimeProvider.System);
        var log = new EventLog(TimeProvider.System, new CultureInfo(culture), shipper);
        AgentLogEvent? written = null;
        log.Written += (_, e) => written = e;

        // The culture picks the message text; the details string goes to the server unchanged.
        log.Write(LogCodes.Prn005, Zebra, "spooler says offline");
        // Flushing before reading the server makes sure the event was uploaded.
        await shipper.FlushAsync(CancellationToken.None);

        var recent = Assert.Single(log.Recent);
        Assert.Same(recent, written);
        Assert.Equal((EventLevel.Error, message, "Zebra GK420"), (recent.Level, recent.Message, recent.Parameters![LogParameters.Printer]));
        var stored = Assert.Single((await stand.GetAsync($"_control/reported/logs?device_id={device}"))!.AsArray())!["body"]!;
        Assert.Equal((LogCodes.Prn005, message, "spooler says offline"),
            ((string?)stored["code"], (string?)stored["message"], (string?)stored["details"]));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Failed_upload_is_kept_and_retried(bool networkError)
    {
        // A thrown network error and a RetryLater answer must both keep the event for another try.
        var sender = new ScriptedSender(
            () => networkError ? throw new HttpRequestException("unreachable") : LogPostResult.RetryLater,
            () => LogPostResult.Accepted);
        var shipper = new LogShipper(sender, TimeProvider.System, TimeSpan.FromMilliseconds(10));
        new EventLog(TimeProvider.System, CultureInfo.InvariantCulture, shipper).Write(LogCodes.Net001);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var run = shipper.RunAsync(cts.Token);
        while (sender.Batches.Count < 2 && !cts.IsCancellationRequested) await Task.Delay(10);
        // Cancelling ends RunAsync with an OperationCanceledException, which the next line
        // expects.
        await cts.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        // Exactly two uploads: once Accepted, the event is not sent again.
        Assert.Equal(2, sender.Batches.Count);
        Assert.All(sender.Batches, b => Assert.Equal(LogCodes.Net001, Assert.Single(b).Code));
    }

    [Fact]
    public async Task Quota_answer_raises_QuotaExceeded_once_and_drops_the_batch()
    {
        var sender = new ScriptedSender(() => LogPostResult.QuotaExceeded);
        var shipper = new LogShipper(sender, TimeProvider.System);
        var log = new EventLog(TimeProvider.System, CultureInfo.InvariantCulture, shipper);
        int raised = 0;
        // As AgentWorker does: the quota event is itself logged and shipped.
        shipper.QuotaExceeded += (_, _) => { raised++; log.Write(LogCodes.Log001); };

        log.Write(LogCodes.Prn008, Zebra);
        await shipper.FlushAsync(CancellationToken.None);
        // The second flush uploads LOG-001 and again gets QuotaExceeded, yet the event must still
        // be raised only once.
        await shipper.FlushAsync(CancellationToken.None);

        Assert.Equal(1, raised);
        Assert.Equal([LogCodes.Prn008, LogCodes.Log001], sender.Batches.Select(b => Assert.Single(b).Code));
    }

    [Fact]
    public void File_log_writes_each_event_to_the_day_file_and_a_new_file_after_midnight()
    {
        var dir = Directory.CreateTempSubdirectory("pelrono-logs").FullName;
        // 23:59:30 plus the one minute added below is 00:00:30 on the next day.
        var clock = new ManualClock(new DateTimeOffset(2026, 3, 1, 23, 59, 30, TimeSpan.Zero));
        var log = new EventLog(clock, CultureInfo.InvariantCulture, new LogShipper(new ScriptedSender(() => LogPostResult.Accepted), clock));
        using (var file = new DailyFileLog(dir, clock))
        {
            log.Written += (_, e) => file.Write(e);
            log.Write(LogCodes.Net001);
            log.Write(LogCodes.Net003);
            clock.Now = clock.Now.AddMinutes(1);
            log.Write(LogCodes.Pair001);
        }

        var first = File.ReadAllLines(Path.Combine(dir, "pelrono-2026-03-01.log"));
        var second = File.ReadAllLines(Path.Combine(dir, "pelrono-2026-03-02.log"));
        // Lines are date, time, offset, level, code and so on, so field 4 is the code.
        Assert.Equal([LogCodes.Net001, LogCodes.Net003], first.Select(l => l.Split(' ')[4]));
        Assert.Equal("2026-03-02 00:00:30 +00:00 Info PAIR-001 The PC is connected to Torvedor.", Assert.Single(second));
        Directory.Delete(dir, true);
    }
}
