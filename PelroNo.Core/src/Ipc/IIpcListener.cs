namespace PelroNo.Core.Ipc;

/// <summary>
/// The daemon's end of the IPC transport — one accepted client at a time.
/// </summary>
public interface IIpcListener
{
    /// <summary>Waits for the next client. Returns null when <paramref name="cancellationToken"/> fires.</summary>
    Task<IIpcConnection?> AcceptAsync(CancellationToken cancellationToken);
}
