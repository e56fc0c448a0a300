using PelroNo.Core.Contract;

namespace PelroNo.Core.Connection;

/// <summary>
/// Tunables for one device connection.
/// </summary>
public sealed record DeviceConnectionOptions
{
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan FallbackPollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The agent version reported to the backend.
    /// </summary>
    public string AgentVersion { get; init; } = "0.0.0";

    /// <summary>
    /// Defaults to the V1 capability list unless a caller supplies another.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Contract.Capabilities.V1;

    /// <summary>
    /// Optional random fraction source for retry jitter.
    /// </summary>
    public Func<double>? JitterRandom { get; init; }

    /// <summary>
    /// The longest wait between two attempts at the WebSocket; the waits double from one second
    /// up to this.
    /// </summary>
    public TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long the WebSocket may stay out before NET-001/NET-002 is logged.
    /// </summary>
    public TimeSpan RetryGracePeriod { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Number of recent job results kept.
    /// </summary>
    public int RecentResultCapacity { get; init; } = 200;

    /// <summary>
    /// Number of unsent job results kept.
    /// </summary>
    public int UnsentResultCapacity { get; init; } = 500;
}
