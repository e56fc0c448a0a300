namespace PelroNo.Core.Connection;

/// <summary>
/// Creates a WebSocket connection to the server as the device — an abstraction over ClientWebSocket,
/// so the connection lifecycle is testable against an in-memory fake socket.
/// </summary>
public interface IDeviceSocketFactory
{
    /// <summary>Connects to <paramref name="uri"/> with the <paramref name="authorization"/> header (e.g. <c>Device …</c>).</summary>
    Task<IDeviceSocket> ConnectAsync(Uri uri, string authorization, CancellationToken cancellationToken);
}
