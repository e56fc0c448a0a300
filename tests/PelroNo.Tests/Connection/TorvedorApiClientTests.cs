/*
 * Runs TorvedorApiClient against a StandInServer fixture and checks each request's effect through
 * the server's _control routes. Each test builds a client over its own InMemoryTokenStore and
 * first pairs to get device credentials, because authenticated calls only work once a token is
 * saved. Control posts change server state, and the client's next call must reflect that change.
 * These changes include approvals, device config, queued jobs, log quota, update offers and
 * revocation. The tests also read back the bodies the server recorded, as JSON nodes, to confirm
 * what the client actually sent.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Discovery;
using PelroNo.Core.Logs;
using PelroNo.Tests.Support;

namespace PelroNo.Tests.Connection;

/// <summary>
/// IClassFixture gives all three tests one shared server, while xUnit builds a new class instance
/// per test, so each test starts with an empty token store.
/// </summary>
public sealed class TorvedorApiClientTests(StandInServer stand) : IClassFixture<StandInServer>
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The client reads its credentials from this store, so whatever is saved here decides whether
    /// later calls are authorized.
    /// </summary>
    private readonly InMemoryTokenStore _tokens = new();

    [Fact]
    public async Task Pairing_polls_pending_then_paired_with_server_time_and_headers()
    {
        var api = stand.NewClient(_tokens);

        var start = await api.StartPairingAsync(new PairingRequest("PC-1", "10.0", "1.2.3", Guid.NewGuid()), None);
        // ServerTime must be present and close to the local clock, allowing up to one minute
        // behind and one second ahead.
        Assert.InRange(start.ServerTime!.Value, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddSeconds(1));
        Assert.Equal(PairingState.Pending, (await api.GetPairingStatusAsync(start.PairingId, start.PollSecret, None)).Status);
        // A wrong poll secret surfaces as TorvedorApiException rather than as a status, so the
        // secret is checked on every poll.
        await Assert.ThrowsAsync<TorvedorApiException>(() => api.GetPairingStatusAsync(start.PairingId, "wrong", None));

        // Approval is keyed by the short pairing code, not the pairing id, and the company name
        // given here comes back on the next poll.
        await stand.PostAsync($"_control/pairings/{start.Code}/approve", new { company_name = "ACME" });
        var paired = await api.GetPairingStatusAsync(start.PairingId, start.PollSecret, None);
        Assert.Equal((PairingState.Paired, "ACME"), (paired.Status, paired.CompanyName));
        // Saving the returned id and token is what lets GetConfigAsync below authenticate as this
        // device.
        _tokens.Save(new DeviceCredentials(paired.DeviceId!, paired.DeviceToken!, null));

        // The pairing returns the device id as a string, and it must parse to the same long value
        // that the config reports.
        Assert.Equal(long.Parse(paired.DeviceId!), (await api.GetConfigAsync(None)).DeviceId);
        var device = (await stand.GetAsync("_control/devices"))!.AsArray().Single(d => (string?)d!["device_id"] == paired.DeviceId)!;
        // The expected windows_version is not the "10.0" passed in PairingRequest, so the recorded
        // value does not come straight from that field, unlike agent_version.
        Assert.Equal(("1.2.3", "10.0.19045"), ((string?)device["agent_version"], (string?)device["windows_version"]));
    }

    [Fact]
    public async Task Printers_config_and_a_queued_job_from_pending_to_result()
    {
        var api = stand.NewClient(_tokens);
        // PairAsync receives the same store, so every later call on api runs as the returned
        // device.
        var id = (await stand.PairAsync(api, _tokens)).DeviceId;
        var printer = new PrinterDto("p1", "Zebra", "USB001", "ZDesigner", PrinterLanguage.Zpl, PrinterState.Online, true, false, false);
        // The server echoes the printer back and records the request body, including the "h1"
        // printers_hash.
        var put = await api.PutPrintersAsync(new PrintersPutRequest("h1", [printer], []), None);
        Assert.Equal(("p1", PrinterLanguage.Zpl), (put.Printers.Single().Id, put.Printers.Single().Language));
        Assert.Equal("h1", (string?)(await stand.GetAsync($"_control/reported/printers?device_id={id}"))![0]!["body"]!["printers_hash"]);

        await stand.PostAsync($"_control/devices/{id}", new { config = new { name = "Front desk", update_channel = "pilot" } });
        var config = await api.GetConfigAsync(None);
        Assert.Equal(("Front desk", UpdateChannel.Pilot, long.Parse(id)), (config.DeviceName, config.UpdateChannel, config.DeviceId!.Value));

        // 5000 random bytes give a document whose length and hash are checked after the download.
        var document = RandomNumberGenerator.GetBytes(5000);
        var jobId = (string?)(await stand.PostAsync($"_control/devices/{id}/jobs",
            new { printer = "p1", format = "zpl", copies = 2, document_b64 = Convert.ToBase64String(document) }))!["job_id"]!.ToString();
        Assert.Equal([jobId!], (await api.GetPendingJobsAsync(None))!.JobIds);
        var claim = (await api.ClaimJobAsync(jobId!, None))!;
        Assert.Equal(("p1", DocumentFormat.Zpl, 2), (claim.Printer, claim.Format, claim.Copies));
        // A second claim of the same job returns null instead of throwing, so a job can be claimed
        // only once.
        Assert.Null(await api.ClaimJobAsync(jobId!, None));
        var bytes = await api.DownloadAsync(claim.DownloadUrl, 5000, None);
        // The claim's Sha256 is compared with lowercase hex.
        Assert.Equal(claim.Sha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        // A byte limit one below the real size of 5000 makes the download fail, so the limit is
        // enforced on the content.
        await Assert.ThrowsAsync<InvalidDataException>(() => api.DownloadAsync(claim.DownloadUrl, 4999, None));

        await api.PostJobResultAsync(jobId!, new JobResultRequest(JobResultStatus.Printed, new JobTimings(DateTimeOffset.UtcNow)), None);
        var result = (await stand.GetAsync($"_control/reported/results?device_id={id}"))![0]!["body"]!;
        Assert.Equal(("printed", jobId), ((string?)result["status"], result["job_id"]!.ToString()));
        // Once a result is posted, the job no longer shows up as pending.
        Assert.Empty((await api.GetPendingJobsAsync(None))!.JobIds);

        await stand.PostAsync($"_control/devices/{id}", new { jobs = false });
        // With jobs turned off for the device the client returns null, not an empty list, so
        // callers can tell "jobs off" from "no jobs".
        Assert.Null(await api.GetPendingJobsAsync(None));
    }

    [Fact]
    public async Task Logs_quota_updates_and_revocation()
    {
        var api = stand.NewClient(_tokens);
        var id = (await stand.PairAsync(api, _tokens)).DeviceId;
        LogEventDto[] events = [new(DateTimeOffset.UtcNow, EventLevel.Error, "PRN-001", "Printer failed")];
        Assert.Equal(LogPostResult.Accepted, await api.PostLogsAsync(events, None));
        Assert.Equal("PRN-001", (string?)(await stand.GetAsync($"_control/reported/logs?device_id={id}"))![0]!["body"]!["code"]);
        await stand.PostAsync($"_control/devices/{id}", new { log_quota_exceeded = true });
        // An exceeded quota is reported as QuotaExceeded instead of being thrown.
        Assert.Equal(LogPostResult.QuotaExceeded, await api.PostLogsAsync(events, None));

        await stand.PostAsync("_control/updates", new { channel = "stable", version = "2.0.0", sha256 = "ab", mandatory = true });
        Assert.Equal(new("2.0.0", Sha256: "ab", Mandatory: true), await api.GetLatestAsync(UpdateChannel.Stable, None));
        // Only the stable channel has an offer, so asking for pilot yields null.
        Assert.Null(await api.GetLatestAsync(UpdateChannel.Pilot, None));

        // After revocation, every authenticated call fails with IsUnauthorized set, whether it
        // reads config or posts logs.
        await stand.PostAsync($"_control/devices/{id}", new { revoked = true });
        Assert.True((await Assert.ThrowsAsync<TorvedorApiException>(() => api.GetConfigAsync(None))).IsUnauthorized);
        Assert.True((await Assert.ThrowsAsync<TorvedorApiException>(() => api.PostLogsAsync(events, None))).IsUnauthorized);
    }
}
