using System.Security.Cryptography;
using PelroNo.Core.Agent;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Discovery;
using PelroNo.Core.Logs;
using PelroNo.Core.Updates;

namespace PelroNo.Core.Jobs;

/// <summary>
/// Takes a print job from the server, pushed as a <c>job</c> message or claimed from the pending
/// list, to its <see cref="JobResult"/>: dedupe, printer, document, checks, then the backend.
/// </summary>
public sealed class JobPipeline : IPrintActivity
{
    /// <summary>The printer value that lets the device pick the printer itself.</summary>
    private const string AutoPrinter = "__auto__";

    private const double BytesPerMegabyte = 1024 * 1024;

    private readonly IPrintBackend _backend;
    private readonly TorvedorApiClient _api;
    private readonly PrinterMonitor _printers;
    private readonly TimeProvider _time;
    private readonly JobPipelineOptions _options;

    /// <summary>Ids of the jobs taken so far, oldest first, at most SeenJobCapacity of them.</summary>
    private readonly Queue<string> _seenOrder = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    private int _activeJobs;
    private long _lastActivityTicks = long.MinValue;

    public JobPipeline(
        IPrintBackend backend,
        TorvedorApiClient api,
        PrinterMonitor printers,
        TimeProvider time,
        JobPipelineOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(printers);
        ArgumentNullException.ThrowIfNull(time);
        _backend = backend;
        _api = api;
        _printers = printers;
        _time = time;
        _options = options ?? new JobPipelineOptions();
    }

    /// <summary>Raised with every job's result, when it is reached.</summary>
    public event EventHandler<JobResult>? Finished;

    /// <inheritdoc />
    public int ActiveJobs => Volatile.Read(ref _activeJobs);

    /// <inheritdoc />
    public DateTimeOffset? LastActivityAt
    {
        get
        {
            long ticks = Interlocked.Read(ref _lastActivityTicks);
            return ticks == long.MinValue ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <summary>Runs a job claimed from the pending list: the same path as a pushed one.</summary>
    public Task<JobResult> RunClaimedAsync(string jobId, ClaimResponse claim, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(jobId);
        ArgumentNullException.ThrowIfNull(claim);
        return RunAsync(new JobMessage
        {
            JobId = jobId,
            Printer = claim.Printer,
            Format = claim.Format,
            Copies = claim.Copies,
            Sha256 = claim.Sha256,
            DownloadUrl = claim.DownloadUrl,
            Size = claim.Size,
            DocumentName = claim.DocumentName,
        }, cancellationToken);
    }

    /// <summary>
    /// Prints a job and says how it went. Only <paramref name="cancellationToken"/> (shutdown) ends it with an
    /// exception; every other failure is a <see cref="JobOutcome.Failed"/> result with its code.
    /// </summary>
    public async Task<JobResult> RunAsync(JobMessage job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        var receivedAt = _time.GetUtcNow();
        Interlocked.Increment(ref _activeJobs);
        try
        {
            var result = await RunCoreAsync(job, receivedAt, cancellationToken).ConfigureAwait(false);
            Finished?.Invoke(this, result);
            return result;
        }
        finally
        {
            Interlocked.Exchange(ref _lastActivityTicks, _time.GetUtcNow().UtcTicks);
            Interlocked.Decrement(ref _activeJobs);
        }
    }

    private async Task<JobResult> RunCoreAsync(JobMessage job, DateTimeOffset receivedAt, CancellationToken cancellationToken)
    {
        string documentName = string.IsNullOrWhiteSpace(job.DocumentName) ? job.JobId : job.DocumentName;
        string format = job.Format.ToString().ToLowerInvariant();

        JobResult Result(PrintTarget? target, JobOutcome outcome, string? code = null, string? detail = null,
            DateTimeOffset? spooledAt = null) => new(
            job.JobId,
            target?.Id ?? job.Printer,
            documentName,
            outcome,
            code,
            new Dictionary<string, string>
            {
                [LogParameters.Printer] = target?.QueueName ?? job.Printer,
                [LogParameters.Format] = format,
                [LogParameters.Language] = target?.Language.ToString().ToLowerInvariant() ?? string.Empty,
            },
            detail,
            receivedAt,
            spooledAt);

        if (!MarkSeen(job.JobId))
        {
            return Result(null, JobOutcome.Duplicate);
        }

        var registered = _printers.Current?.Registered ?? [];
        if (registered.Count == 0)
        {
            return Result(null, JobOutcome.Failed, LogCodes.Prn006, "No registered printer.");
        }

        var target = FindTarget(job, registered);
        if (target is null)
        {
            return Result(null, JobOutcome.Failed, LogCodes.Prn007, $"No printer matches '{job.Printer}'.");
        }

        // The time limit grows with the document: its announced size, the inline payload's, or,
        // for a download of unknown size, the largest one allowed (never more than that).
        long budgetBytes = Math.Clamp(
            job.Size ?? (job.FileB64 is { } inline ? inline.Length / 4L * 3 : _options.MaxFileBytes),
            0, _options.MaxFileBytes);
        var limit = _options.BaseTimeout + _options.TimeoutPerMegabyte * (budgetBytes / BytesPerMegabyte);
        using var timer = new CancellationTokenSource(limit, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token);

        try
        {
            var document = await GetDocumentAsync(job, linked.Token).ConfigureAwait(false);
            if (document.Error is { } error)
            {
                return Result(target, JobOutcome.Failed, LogCodes.Prn004, error);
            }

            int copies = Math.Clamp(job.Copies, 1, _options.MaxCopies);
            var printing = job.Format == DocumentFormat.Pdf
                ? _backend.PrintPdfAsync(target, document.Bytes, copies, documentName, linked.Token)
                : _backend.PrintRawAsync(target, document.Bytes, copies, documentName, linked.Token);
            // A driver that hangs in a native call does not hold the job past its limit.
            await printing.WaitAsync(linked.Token).ConfigureAwait(false);
            return Result(target, JobOutcome.Printed, spooledAt: _time.GetUtcNow());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result(target, JobOutcome.Failed, LogCodes.Prn008, $"Not done within {limit}.");
        }
        catch (PrintBackendException e)
        {
            string code = e.Error switch
            {
                PrintBackendError.AccessDenied => LogCodes.Prn001,
                PrintBackendError.PrinterOffline => LogCodes.Prn005,
                PrintBackendError.InvalidDocument => LogCodes.Prn004,
                _ => LogCodes.Prn008,
            };
            return Result(target, JobOutcome.Failed, code, e.Message);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return Result(target, JobOutcome.Failed, LogCodes.Prn008, e.Message);
        }
    }

    /// <summary>False when the id was taken before; otherwise remembers it, forgetting the oldest past capacity.</summary>
    private bool MarkSeen(string jobId)
    {
        using (_gate.EnterScope())
        {
            if (!_seen.Add(jobId))
            {
                return false;
            }

            _seenOrder.Enqueue(jobId);
            while (_seenOrder.Count > Math.Max(1, _options.SeenJobCapacity))
            {
                _seen.Remove(_seenOrder.Dequeue());
            }

            return true;
        }
    }

    /// <summary>
    /// The printer by id, else by exact queue name; <c>__auto__</c> takes the registered printer of
    /// the job format's language, the Windows default first.
    /// </summary>
    private PrintTarget? FindTarget(JobMessage job, IReadOnlyList<RegisteredPrinter> registered)
    {
        if (job.Printer == AutoPrinter)
        {
            var language = job.Format switch
            {
                DocumentFormat.Zpl => PrinterLanguage.Zpl,
                DocumentFormat.Epl => PrinterLanguage.Epl,
                _ => PrinterLanguage.Pdf,
            };
            return registered
                .OrderByDescending(p => p.Info.IsDefault)
                .Select(p => _printers.Find(p.Id))
                .FirstOrDefault(t => t?.Language == language);
        }

        return _printers.Find(job.Printer)
            ?? registered
                .Where(p => string.Equals(p.Info.Name, job.Printer, StringComparison.Ordinal))
                .Select(p => _printers.Find(p.Id))
                .FirstOrDefault();
    }

    /// <summary>The decoded or downloaded document, or why it cannot be printed.</summary>
    private async Task<(byte[] Bytes, string? Error)> GetDocumentAsync(JobMessage job, CancellationToken cancellationToken)
    {
        long max = _options.MaxFileBytes;
        if (job.Size > max)
        {
            return ([], $"The document is larger than {max} bytes.");
        }

        byte[] bytes;
        if (job.FileB64 is { } inline)
        {
            try
            {
                bytes = Convert.FromBase64String(inline);
            }
            catch (FormatException)
            {
                return ([], "The inline document is not base64.");
            }
        }
        else if (!string.IsNullOrEmpty(job.DownloadUrl))
        {
            try
            {
                bytes = await _api.DownloadAsync(job.DownloadUrl, max, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                return ([], $"The document is larger than {max} bytes.");
            }
        }
        else
        {
            return ([], "The job carries no document.");
        }

        if (bytes.LongLength > max)
        {
            return ([], $"The document is larger than {max} bytes.");
        }

        if (job.Sha256 is { } expected &&
            !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expected.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return ([], "The document does not match its SHA-256.");
        }

        return (bytes, null);
    }
}
