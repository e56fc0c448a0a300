namespace PelroNo.Core.Updates;

/// <summary>The outcome of one update pass.</summary>
public enum UpdateAttempt
{
    /// <summary>The running build's version is not older than what the feed offers — nothing to do.</summary>
    NotNeeded,

    /// <summary>A newer version exists but the device is not idle yet — it comes back for a later pass.</summary>
    WaitingForIdle,

    /// <summary>A failed install is being avoided until a cooldown passes.</summary>
    Backoff,

    /// <summary>A printing job is in progress — nothing is restarted.</summary>
    Blocked,

    /// <summary>The update failed — logged, the state kept.</summary>
    Failed,

    /// <summary>The installer started — the service is about to stop.</summary>
    Started
}
