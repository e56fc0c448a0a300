namespace PelroNo.Core.Connection;

/// <summary>
/// The agent's connection state. The connection is a cycle between these; <see cref="Fallback"/>
/// is not a final state.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Online,
    /// <summary>
    /// The connection is still retried from here; it is not an end state.
    /// </summary>
    Fallback,
    /// <summary>
    /// Entered when the device's credentials are revoked.
    /// </summary>
    Revoked,
    /// <summary>
    /// Not paired yet: a pairing code is being shown.
    /// </summary>
    Pairing
}
