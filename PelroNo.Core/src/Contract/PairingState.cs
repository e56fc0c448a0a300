namespace PelroNo.Core.Contract;

/// <summary>The pairing state computed on the server.</summary>
public enum PairingState
{
    Pending,
    Paired,
    /// <summary>
    /// A new code is needed to pair again.
    /// </summary>
    Expired
}
