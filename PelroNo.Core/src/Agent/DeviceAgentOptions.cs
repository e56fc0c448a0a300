namespace PelroNo.Core.Agent;

/// <summary>Tunables for a <see cref="DeviceAgent"/>.</summary>
public sealed record DeviceAgentOptions
{
    /// <summary>Default sleep between scans when the queue is idle (60 seconds).</summary>
    public TimeSpan ScanInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Sleep between config re-checks when the device is online.</summary>
    public TimeSpan ConfigInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Per-state ring capacity for the in-memory job log.</summary>
    public int JobHistoryCapacity { get; init; } = 200;
}
