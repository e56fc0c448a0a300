namespace PelroNo.Core.Ipc;

/// <summary>Tunables for one <see cref="IpcClient"/>.</summary>
public sealed record IpcClientOptions
{
    /// <summary>The wait after a lost connection or a failed connect before the next try.</summary>
    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromSeconds(2);
}
