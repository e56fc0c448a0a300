namespace PelroNo.Core.Connection;

/// <summary>
/// What one <see cref="IDeviceSocket.ReceiveAsync"/> gave: one whole text message, or that the peer
/// closed the connection.
/// </summary>
public sealed record SocketReceiveResult(string? Text, bool Closed)
{
    public static SocketReceiveResult Message(string text) => new(text, false);

    public static SocketReceiveResult Close() => new(null, true);
}
