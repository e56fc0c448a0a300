namespace PelroNo.Core.Ipc;

/// <summary>One accepted client connection: the byte stream plus who is on the other end.</summary>
public interface IIpcConnection : IAsyncDisposable
{
    /// <summary>Reads and writes frames across this stream.</summary>
    Stream Stream { get; }

    /// <summary>
    /// Whether the client's token carries the local Administrators group (the command gate).
    /// Token-based, never by name.
    /// </summary>
    bool IsCallerAdministrator();
}
