/*
 * Holds a pairing code with its expiry time, and shows six-character codes as two three-character
 * blocks for reading.
 */
namespace PelroNo.Core.Pairing;

public sealed record PairingCode(string Code, DateTimeOffset ExpiresAt)
{
    /// <summary>Código en dos bloques para leerlo desde Torvedor.</summary>
    public string Display => Code.Length == 6 ? $"{Code[..3]} {Code[3..]}" : Code;
    /// <summary>
    /// Returns zero rather than a negative span once the expiry time is reached.
    /// </summary>
    public TimeSpan RemainingAt(DateTimeOffset now) => now >= ExpiresAt ? TimeSpan.Zero : ExpiresAt - now;
    public bool IsExpiredAt(DateTimeOffset now) => now >= ExpiresAt;
}
