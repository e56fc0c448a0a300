namespace PelroNo.Core.Connection;

/// <summary>
/// A thread-safe, in-process credential holder. Holds the latest Save'd
/// credentials
/// for the lifetime of this one instance; nothing is persisted.
/// </summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    private readonly Lock _gate = new();
    private DeviceCredentials? _credentials;

    public InMemoryTokenStore(DeviceCredentials? initial = null) => _credentials = initial;

    /// <summary>
    /// Returns the current reference, or null before any Save or after Delete.
    /// </summary>
    public DeviceCredentials? Load()
    {
        lock (_gate)
        {
            return _credentials;
        }
    }

    public void Save(DeviceCredentials credentials)
    {
        // Null is refused here, so clearing credentials has to go through Delete.
        ArgumentNullException.ThrowIfNull(credentials);
        // Save and Delete replace the whole reference under the lock, so a reader sees either the
        // old credentials or the new ones, never a mix.
        lock (_gate)
        {
            _credentials = credentials;
        }
    }

    public void Delete()
    {
        lock (_gate)
        {
            _credentials = null;
        }
    }
}
