using System.Security.Cryptography;
using System.Text.Json;
using PelroNo.Core.Connection;

namespace PelroNo.Windows;

/// <summary>
/// Keeps the device credentials in one file under <see cref="AgentPaths.Root"/>, protected with
/// DPAPI for the machine (<see cref="DataProtectionScope.LocalMachine"/>) in an administrators-only
/// folder.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>Binds the protected bytes to this use; Unprotect needs the same.</summary>
    private static readonly byte[] Entropy = "PelroNo.DeviceCredentials"u8.ToArray();

    private readonly string _path;
    /// <summary>Serialises the file's reads and writes within the process.</summary>
    private readonly Lock _gate = new();

    /// <param name="path">The credentials file; by default <c>device.dat</c> under <see cref="AgentPaths.Root"/>.</param>
    public DpapiTokenStore(string? path = null) =>
        _path = path ?? Path.Combine(AgentPaths.Root, "device.dat");

    public DeviceCredentials? Load()
    {
        using (_gate.EnterScope())
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            try
            {
                var json = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.LocalMachine);
                return JsonSerializer.Deserialize<DeviceCredentials>(json) is { DeviceId: not null, Token: not null } credentials
                    ? credentials
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
            {
                // Unreadable counts as not paired: the PC pairs again.
                return null;
            }
        }
    }

    public void Save(DeviceCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(credentials), Entropy, DataProtectionScope.LocalMachine);
        using (_gate.EnterScope())
        {
            AgentPaths.EnsureAdminOnlyDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllBytes(_path, protectedBytes);
        }
    }

    public void Delete()
    {
        using (_gate.EnterScope())
        {
            File.Delete(_path);
        }
    }
}
