namespace PelroNo.Core.Discovery;

/// <summary>
/// Options applied to a discovery scan.
/// </summary>
public sealed record ScanOptions
{
    /// <summary>Ids the user explicitly preferred/enabled.</summary>
    public IReadOnlySet<string> PreferredIds { get; init; } = new HashSet<string>();

    /// <summary>Ids the user manually added — mark RegisteredPrinter.ManuallyAdded.</summary>
    public IReadOnlySet<string> ManuallyAddedIds { get; init; } = new HashSet<string>();

    /// <summary>
    /// Shared instance; its sets are empty, so a scan with these options has no preferred or
    /// manually added ids.
    /// </summary>
    public static ScanOptions None { get; } = new();
}
