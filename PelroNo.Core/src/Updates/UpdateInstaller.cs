using System.Globalization;
using System.Security.Cryptography;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;

namespace PelroNo.Core.Updates;

/// <summary>
/// Installs the build <see cref="UpdateChecker"/> found: in <see cref="UpdateMode.Auto"/> (also
/// when no mode is known yet, as the status page shows it) or after <see cref="RequestInstall"/>,
/// once nothing has printed for a quiet period. It downloads the package into its directory,
/// checks the entry's signature and the package's SHA-256, and hands the file to the launcher.
/// A failure is logged (UPD-001, an untrusted entry UPD-002) and no install is tried again until
/// a backoff has passed.
/// </summary>
public sealed class UpdateInstaller
{
    /// <summary>The package's file name in the directory; each download replaces the last.</summary>
    private const string PackageFileName = "PelroNo-update.msi";

    /// <summary>How long after the last printed job the device counts as idle.</summary>
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(2);

    /// <summary>How long no install is tried after a failed one.</summary>
    private static readonly TimeSpan FailureBackoff = TimeSpan.FromHours(1);

    /// <summary>Installer exit codes that mean success (0; 3010 and 1641: success, reboot needed or started).</summary>
    private static readonly string[] SuccessCodes = ["0", "3010", "1641"];

    private readonly HttpClient _http;
    private readonly string _directory;
    private readonly Func<UpdateMode?> _mode;
    private readonly Action<string> _launchInstall;
    private readonly IEventLog _eventLog;
    private readonly UpdateSignature _signature;
    private readonly IPrintActivity _activity;
    private readonly TimeProvider _time;
    /// <summary>Released by <see cref="Wake"/>; holds at most one pending wake-up.</summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>Guards _requestedVersion and _failedAt.</summary>
    private readonly Lock _gate = new();
    /// <summary>The version the user asked to install, kept until it is started.</summary>
    private string? _requestedVersion;
    /// <summary>When the last install failed; null when none has.</summary>
    private DateTimeOffset? _failedAt;

    /// <param name="http">Client for the package download.</param>
    /// <param name="directory">Where the package is saved (an existing, admin-only directory).</param>
    /// <param name="mode">The configured update mode, read on each pass; null before the first config.</param>
    /// <param name="launchInstall">Starts the silent install of the package at the given path.</param>
    /// <param name="eventLog">Receives UPD-001 and UPD-002.</param>
    /// <param name="signature">The publisher keys the entry must be signed with.</param>
    /// <param name="activity">Whether anything is printing.</param>
    /// <param name="time">Clock for the quiet period, the backoff and the wait between passes.</param>
    public UpdateInstaller(
        HttpClient http,
        string directory,
        Func<UpdateMode?> mode,
        Action<string> launchInstall,
        IEventLog eventLog,
        UpdateSignature signature,
        IPrintActivity activity,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(mode);
        ArgumentNullException.ThrowIfNull(launchInstall);
        ArgumentNullException.ThrowIfNull(eventLog);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(time);
        _http = http;
        _directory = directory;
        _mode = mode;
        _launchInstall = launchInstall;
        _eventLog = eventLog;
        _signature = signature;
        _activity = activity;
        _time = time;
    }

    /// <summary>
    /// Reads the previous install's outcome file and deletes it. The file holds one line, the
    /// installer's exit code (e.g. <c>0</c> or <c>1603</c>), as <c>SilentSetup</c> writes it.
    /// Any other code logs UPD-001 and starts the backoff, so a failing package is not installed
    /// again at once. A missing file means no install ran.
    /// </summary>
    public void ApplyLastResult(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path)) return;

        string code = File.ReadAllText(path).Trim();
        File.Delete(path);
        if (SuccessCodes.Contains(code, StringComparer.Ordinal)) return;

        Fail(LogCodes.Upd001, string.Create(CultureInfo.InvariantCulture, $"The installer ended with exit code {code}."));
    }

    /// <summary>Makes <see cref="RunAsync"/> run a pass now instead of at the end of its wait.</summary>
    public void Wake()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// The user's request to install <paramref name="status"/>'s build, also in
    /// <see cref="UpdateMode.Manual"/>. True when it is an available update whose entry the
    /// signature verifies; the request is kept and a pass starts.
    /// </summary>
    public bool RequestInstall(UpdateStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (status.State != UpdateCheckState.UpdateAvailable || !Verifies(status)) return false;

        using (_gate.EnterScope()) _requestedVersion = status.LatestVersion;
        Wake();
        return true;
    }

    /// <summary>
    /// Runs a pass now and then every 5 minutes or on <see cref="Wake"/>, until a pass has started
    /// the installer or <paramref name="cancellationToken"/> is cancelled. The status is read before each pass.
    /// </summary>
    public async Task RunAsync(Func<UpdateStatus> status, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(status);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (await RunOnceAsync(status(), cancellationToken).ConfigureAwait(false) == UpdateAttempt.Started) return;
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5), _time);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                await _wake.WaitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The interval ran out, or the service is stopping and the loop condition ends it.
            }
        }
    }

    /// <summary>
    /// One pass over <paramref name="status"/>: <see cref="UpdateAttempt.NotNeeded"/> when no
    /// update is available, or in <see cref="UpdateMode.Manual"/> without a request for it;
    /// <see cref="UpdateAttempt.Backoff"/> within the backoff after a failure;
    /// <see cref="UpdateAttempt.Blocked"/> while a job prints and
    /// <see cref="UpdateAttempt.WaitingForIdle"/> within the quiet period after one;
    /// otherwise the install: <see cref="UpdateAttempt.Started"/> or <see cref="UpdateAttempt.Failed"/>.
    /// </summary>
    public async Task<UpdateAttempt> RunOnceAsync(UpdateStatus status, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (status.State != UpdateCheckState.UpdateAvailable) return UpdateAttempt.NotNeeded;

        DateTimeOffset now = _time.GetUtcNow();
        bool manual = _mode() == UpdateMode.Manual;
        using (_gate.EnterScope())
        {
            if (manual && _requestedVersion != status.LatestVersion) return UpdateAttempt.NotNeeded;
            if (_failedAt is { } failedAt && now - failedAt < FailureBackoff) return UpdateAttempt.Backoff;
        }

        if (_activity.ActiveJobs > 0) return UpdateAttempt.Blocked;
        if (_activity.LastActivityAt is { } last && now - last < QuietPeriod) return UpdateAttempt.WaitingForIdle;

        if (!Verifies(status))
        {
            Fail(LogCodes.Upd002, "The update entry's signature does not verify.");
            return UpdateAttempt.Failed;
        }

        string path = Path.Combine(_directory, PackageFileName);
        try
        {
            string hash = await DownloadAsync(new Uri(status.DownloadUrl!, UriKind.RelativeOrAbsolute), path, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(hash, status.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                Fail(LogCodes.Upd001, "The downloaded package does not match its SHA-256.");
                return UpdateAttempt.Failed;
            }

            _launchInstall(path);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Fail(LogCodes.Upd001, ex.Message);
            return UpdateAttempt.Failed;
        }

        using (_gate.EnterScope()) _requestedVersion = null;
        return UpdateAttempt.Started;
    }

    private bool Verifies(UpdateStatus status) =>
        _signature.Verify(status.LatestVersion, status.DownloadUrl, status.Sha256, status.Mandatory, status.Signature);

    /// <summary>Saves the package at <paramref name="url"/> to <paramref name="path"/>; returns its SHA-256 in hex.</summary>
    private async Task<string> DownloadAsync(Uri url, string path, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using (source.ConfigureAwait(false))
        {
            var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            await using (file.ConfigureAwait(false))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>Logs <paramref name="code"/> and starts the backoff.</summary>
    private void Fail(string code, string details)
    {
        using (_gate.EnterScope()) _failedAt = _time.GetUtcNow();
        _eventLog.Write(code, details: details);
    }
}
