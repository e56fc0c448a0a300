namespace PelroNo.Core.Updates;

/// <summary>What the last update check found, as the tray shows it.</summary>
public sealed record UpdateStatus
{
    public UpdateCheckState State { get; init; } = UpdateCheckState.NotChecked;
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? Signature { get; init; }
    public bool Mandatory { get; init; }
    public bool LastCheckFailed { get; init; }
}
