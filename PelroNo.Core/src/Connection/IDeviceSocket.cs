namespace PelroNo.Core.Connection;

/// <summary>
/// One WebSocket connection of the device to the server — an abstraction over ClientWebSocket,
/// so the connection lifecycle is testable against an in-memory fake socket.
/// </summary>
public interface IDeviceSocket : IAsyncDisposable
{
    /// <summary>Sends one text message.</summary>
    Task SendTextAsync(string text, CancellationToken cancellationToken);

    /// <summary>Receives the next message, or learns that the peer has closed the connection.</summary>
    Task<SocketReceiveResult> ReceiveAsync(CancellationToken cancellationToken);

    /// <summary>Drops the connection at once.</summary>
    void Abort();
}
