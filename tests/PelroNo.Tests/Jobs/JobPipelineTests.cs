/*
 * Runs JobPipeline with the real WindowsPrintBackend, whose spooler writes into a folder per
 * printer under Spool.Root; each test makes its own folder so outputs never mix. PipelineAsync
 * builds a PrinterMonitor over a fixed list of queue names and refreshes it once. It then pairs
 * the monitor with an API client on a loopback address. Job builds a JobMessage whose hash matches
 * its data unless another is given. The tests then read the .raw files the backend leaves in the
 * printer folder.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using PelroNo.Core.Agent;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Discovery;
using PelroNo.Core.Jobs;
using PelroNo.Pdf;
using PelroNo.Windows;

namespace PelroNo.Tests.Jobs;

/// <summary>The spooler stand-in's folder (PELRONO_SPOOL_DIR), one printer folder per test.</summary>
internal static class Spool
{
    /// <summary>
    /// One temp root for the whole test run, created once when the class is first used.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("pelrono-spool").FullName;

    /// <summary>
    /// The static constructor runs before the first use of Spool, so the variable is set before any
    /// job reaches the backend, and the root is deleted when the process exits.
    /// </summary>
    static Spool()
    {
        // Passing 1 as overwrite replaces any value the process already had.
        setenv("PELRONO_SPOOL_DIR", Root, 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    /// <summary>A new printer folder, with a marker file ("offline", "access-denied") when given.</summary>
    public static string AddPrinter(string? marker = null)
    {
        // Eight hex characters of a GUID keep printer folders from colliding between tests.
        string name = "Zebra " + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(Root, name));
        if (marker is not null) File.WriteAllText(Path.Combine(Root, name, marker), "");
        return name;
    }

    public static string[] Files(string printer, string pattern) =>
        Directory.GetFiles(Path.Combine(Root, printer), pattern);

    // .NET keeps its own copy of the environment; the C stand-in reads the process's.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

public class JobPipelineTests
{
    /// <summary>
    /// 16 ASCII bytes, small enough that the MaxFileBytes cases below can sit right at the limit.
    /// </summary>
    private static readonly byte[] Zpl = Encoding.ASCII.GetBytes("^XA^FDtest^FS^XZ");

    /// <summary>
    /// Returns the same fixed list on every call, so the monitor only ever sees the given queues.
    /// </summary>
    private sealed class Printers(IReadOnlyList<PrinterInfo> list) : IPrinterSource
    {
        public Task<IReadOnlyList<PrinterInfo>> ListAsync(CancellationToken cancellationToken) => Task.FromResult(list);
    }

    private static async Task<JobPipeline> PipelineAsync(string[] queues, JobPipelineOptions? options = null)
    {
        var monitor = new PrinterMonitor(
            new Printers([.. queues.Select((q, i) => new PrinterInfo(q, "USB00" + i, "ZDesigner ZD421"))]),
            new PrinterScanner());
        // Refreshing once up front lets the monitor hold the scanned printers before the first job
        // is run.
        await monitor.RefreshAsync(CancellationToken.None);
        var api = new TorvedorApiClient(new HttpClient(), TorvedorServer.Create("http://127.0.0.1:9"),
            new InMemoryTokenStore(), TimeProvider.System, new AgentIdentity("1.0.0", "test"), new HttpClient());
        return new JobPipeline(new WindowsPrintBackend(new PdfiumRenderer()), api, monitor, TimeProvider.System, options);
    }

    private static JobMessage Job(string printer, byte[] data, DocumentFormat format = DocumentFormat.Zpl,
        int copies = 1, string? id = null, string? sha = null) => new()
    {
        JobId = id ?? Guid.NewGuid().ToString(),
        Printer = printer,
        Format = format,
        Copies = copies,
        FileB64 = Convert.ToBase64String(data),
        Sha256 = sha ?? Convert.ToHexString(SHA256.HashData(data)),
    };

    [Fact]
    public async Task Zpl_job_is_printed_raw_and_unchanged_once_per_copy()
    {
        var queue = Spool.AddPrinter();
        var pipeline = await PipelineAsync([queue]);

        var result = await pipeline.RunAsync(Job(queue, Zpl, copies: 2), CancellationToken.None);

        Assert.Equal(JobOutcome.Printed, result.Outcome);
        Assert.Equal(new Dictionary<string, string> { ["printer"] = queue, ["format"] = "zpl", ["language"] = "zpl" },
            result.Parameters);
        // Two copies end up back to back in a single raw file, each copy unchanged.
        Assert.Equal([.. Zpl, .. Zpl], File.ReadAllBytes(Assert.Single(Spool.Files(queue, "*.raw"))));
        // ActiveJobs returns to 0 once the job ends, and LastActivityAt is set by the run.
        Assert.Equal(0, pipeline.ActiveJobs);
        Assert.NotNull(pipeline.LastActivityAt);
    }

    [Fact]
    public async Task Same_job_id_twice_is_a_duplicate_and_printed_once()
    {
        var queue = Spool.AddPrinter();
        var pipeline = await PipelineAsync([queue]);

        var first = await pipeline.RunAsync(Job(queue, Zpl, id: "42"), CancellationToken.None);
        // The second run reuses job id "42" and comes back as Duplicate without printing again.
        var second = await pipeline.RunAsync(Job(queue, Zpl, id: "42"), CancellationToken.None);

        Assert.Equal((JobOutcome.Printed, JobOutcome.Duplicate), (first.Outcome, second.Outcome));
        Assert.Single(Spool.Files(queue, "*.raw"));
    }

    [Theory]
    [InlineData("unknown printer", "PRN-007", "There is no printer Nope for this job.")]
    [InlineData("no printers", "PRN-006", "There is no printer on this PC. The job was not taken.")]
    [InlineData("wrong sha", "PRN-004", "The zpl document could not be prepared for printing.")]
    [InlineData("over the cap", "PRN-004", "The zpl document could not be prepared for printing.")]
    [InlineData("access-denied", "PRN-001", "Printer {0} refused the job: access denied or a driver error.")]
    [InlineData("offline", "PRN-005", "Printer {0} is offline.")]
    [InlineData("not a pdf", "PRN-004", "The pdf document could not be prepared for printing.")]
    public async Task Failure_carries_its_code_and_english_message(string fault, string code, string message)
    {
        // Only these two faults need a marker file in the printer folder; every other fault comes
        // from the job or the options.
        var queue = Spool.AddPrinter(fault is "access-denied" or "offline" ? fault : null);
        // The cap equals the 16-byte document, so the limit is inclusive; "over the cap" lowers it
        // to 15, and the job then fails with PRN-004.
        var pipeline = await PipelineAsync(fault == "no printers" ? [] : [queue],
            new JobPipelineOptions { MaxFileBytes = fault == "over the cap" ? Zpl.Length - 1 : Zpl.Length });
        // "wrong sha" supplies a 64-character hash that does not match the data.
        var job = Job(fault == "unknown printer" ? "Nope" : queue, Zpl,
            fault == "not a pdf" ? DocumentFormat.Pdf : DocumentFormat.Zpl,
            sha: fault == "wrong sha" ? new string('0', 64) : null);

        var result = await pipeline.RunAsync(job, CancellationToken.None);

        Assert.Equal((JobOutcome.Failed, code), (result.Outcome, result.ErrorCode));
        // Format fills {0} with the queue name, and messages without a placeholder pass through
        // unchanged.
        Assert.Equal(string.Format(message, queue), result.ToMessage()!.Message);
        // No failure case may leave raw output in the printer folder.
        Assert.Empty(Spool.Files(queue, "*.raw"));
    }
}
