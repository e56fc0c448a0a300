namespace PelroNo.Core.Updates;

/// <summary>Describes one release found in an update feed.</summary>
/// <param name="Version">Available version.</param>
/// <param name="DownloadUrl">Package URL.</param>
/// <param name="Sha256">Expected package hash.</param>
/// <param name="Mandatory">Whether installation should be enforced.</param>
/// <param name="Notes">Optional release notes.</param>
/// <param name="Signature">Optional detached signature over the package hash.</param>
public sealed record UpdateFeedEntry(
    string Version,
    string? DownloadUrl = null,
    string? Sha256 = null,
    bool Mandatory = false,
    string? Notes = null,
    string? Signature = null);
