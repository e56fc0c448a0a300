namespace PelroNo.Core.Updates;

/// <summary>
/// What the last update check established, surfaced to the UI.
/// </summary>
public enum UpdateCheckState
{
    /// <summary>No check has run since this service instance started.</summary>
    NotChecked,

    /// <summary>The running build is the newest build for its channel.</summary>
    UpToDate,

    /// <summary>The feed has something newer.</summary>
    UpdateAvailable,

    /// <summary>The feed could not be reached.</summary>
    FeedUnavailable,

    /// <summary>The feed or the installer's host is not trusted — nothing from it was used.</summary>
    Untrusted,

    /// <summary>The check itself failed.</summary>
    Failed
}
