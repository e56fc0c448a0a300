using PelroNo.Core.Contract;

namespace PelroNo.Core.Updates;

/// <summary>
/// Asks the update feed for the channel's newest build and keeps what it found in
/// <see cref="Status"/>: a newer build whose entry the signature verifies is
/// <see cref="UpdateCheckState.UpdateAvailable"/>, a newer one it does not verify
/// <see cref="UpdateCheckState.Untrusted"/> (with nothing but its version kept), no entry
/// <see cref="UpdateCheckState.FeedUnavailable"/>, anything else
/// <see cref="UpdateCheckState.UpToDate"/>; a check that throws gives
/// <see cref="UpdateCheckState.Failed"/>.
/// </summary>
public sealed class UpdateChecker
{
    private readonly IUpdateFeed _feed;
    private readonly UpdateSignature _signature;
    private readonly TimeProvider _time;
    private readonly Version _current;
    /// <summary>Released by <see cref="RequestCheck"/>; holds at most one pending request.</summary>
    private readonly SemaphoreSlim _requested = new(0, 1);
    /// <summary>Guards _status.</summary>
    private readonly Lock _gate = new();
    private UpdateStatus _status = new();

    /// <param name="feed">Where the builds are listed.</param>
    /// <param name="signature">The publisher keys an entry must be signed with.</param>
    /// <param name="time">Clock for the wait between checks.</param>
    /// <param name="currentVersion">The running build's version; a pre-release or build suffix
    /// (after <c>-</c> or <c>+</c>) is ignored.</param>
    public UpdateChecker(IUpdateFeed feed, UpdateSignature signature, TimeProvider time, string currentVersion)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(time);
        _feed = feed;
        _signature = signature;
        _time = time;
        _current = ParseVersion(currentVersion);
    }

    /// <summary>What the last check found.</summary>
    public UpdateStatus Status
    {
        get
        {
            using (_gate.EnterScope()) return _status;
        }
    }

    /// <summary>Raised when a check changes <see cref="Status"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>Makes <see cref="RunAsync"/> check again now instead of at the end of its wait.</summary>
    public void RequestCheck()
    {
        // A request already pending covers this one.
        try { _requested.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Checks at once and then every 6 hours or on <see cref="RequestCheck"/>, until
    /// <paramref name="cancellationToken"/> is cancelled. The channel is read before each check.</summary>
    public async Task RunAsync(Func<UpdateChannel> channel, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(channel);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await CheckNowAsync(channel(), cancellationToken).ConfigureAwait(false);
                using var timeout = new CancellationTokenSource(TimeSpan.FromHours(6), _time);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                await _requested.WaitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The interval ran out, or the service is stopping and the loop condition ends it.
            }
        }
    }

    /// <summary>Checks the feed for <paramref name="channel"/> now and returns the new status.</summary>
    public async Task<UpdateStatus> CheckNowAsync(UpdateChannel channel, CancellationToken cancellationToken)
    {
        UpdateStatus next;
        try
        {
            UpdateFeedEntry? entry = await _feed.GetLatestAsync(channel, cancellationToken).ConfigureAwait(false);
            next = Evaluate(entry);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Network, HTTP, JSON or version-format failures alike: the check established nothing.
            next = new UpdateStatus { State = UpdateCheckState.Failed, LastCheckFailed = true };
        }

        bool changed;
        using (_gate.EnterScope())
        {
            changed = next != _status;
            _status = next;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
        return next;
    }

    private UpdateStatus Evaluate(UpdateFeedEntry? entry)
    {
        if (entry is null)
        {
            return new UpdateStatus { State = UpdateCheckState.FeedUnavailable };
        }

        if (ParseVersion(entry.Version) <= _current)
        {
            return new UpdateStatus { State = UpdateCheckState.UpToDate, LatestVersion = entry.Version };
        }

        if (!_signature.Verify(entry))
        {
            return new UpdateStatus { State = UpdateCheckState.Untrusted, LatestVersion = entry.Version };
        }

        return new UpdateStatus
        {
            State = UpdateCheckState.UpdateAvailable,
            LatestVersion = entry.Version,
            DownloadUrl = entry.DownloadUrl,
            Sha256 = entry.Sha256,
            Signature = entry.Signature,
            Mandatory = entry.Mandatory,
        };
    }

    /// <summary>
    /// "1.4.2", "v1.4", "1.4.2-beta+abc" -> 1.4.2.0 / 1.4.0.0 / 1.4.2.0, so missing parts compare as
    /// zero; anything else throws <see cref="FormatException"/>.
    /// </summary>
    private static Version ParseVersion(string? text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        string core = text.Trim().TrimStart('v', 'V');
        int suffix = core.IndexOfAny(['-', '+']);
        if (suffix >= 0) core = core[..suffix];
        if (!core.Contains('.', StringComparison.Ordinal)) core += ".0";
        var v = Version.Parse(core);
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
