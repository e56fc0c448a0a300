namespace PelroNo.Core.Pairing;

/// <summary>Tunables for a <see cref="PairingService"/>.</summary>
public sealed record PairingOptions
{
    /// <summary>Time between two status polls of a shown code.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Time before the next try while the server cannot be reached.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(5);
}
