namespace PelroNo.Core.Contract;

/// <summary>Release channel: Pilot — the newest build, Stable — a tested build.</summary>
public enum UpdateChannel
{
    /// <summary>
    /// Gets builds before Stable does.
    /// </summary>
    Pilot,
    Stable
}
