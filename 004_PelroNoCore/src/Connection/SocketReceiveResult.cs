using System.Net.WebSockets;

namespace PelroNo.Core.Connection;

/// <summary>
/// What one <see cref="IDeviceSocket.ReceiveAsync"/> gave: one whole text message, or that the peer
/// closed the connection, with the close status and description it sent.
/// </summary>
public sealed record SocketReceiveResult(
    string? Text,
    bool Closed,
    WebSocketCloseStatus? CloseStatus = null,
    string? CloseDescription = null)
{
    public static SocketReceiveResult Message(string text) => new(text, false);

    public static SocketReceiveResult Close(WebSocketCloseStatus? status, string? description) =>
        new(null, true, status, description);
}
