// Stands in for System.Security.Cryptography.ProtectedData (DPAPI, CryptProtectData), which throws
// off Windows: the Protect/Unprotect calls DpapiTokenStore makes. Real encryption bound to this
// machine: AES-GCM under a key derived (HKDF-SHA256) from the machine id, or, where there is none, from
// a random key file created once in a root-only folder. As with DPAPI, the same entropy and scope
// must be given to Unprotect, and data protected on another machine does not open here.
namespace System.Security.Cryptography;

/// <summary>Whose key protects the data: the current user's, or the machine's.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

/// <summary>Protects data with a key only this machine (and, for CurrentUser, this user) has.</summary>
public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly string[] MachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];
    private const string KeyFolder = "/var/lib/protecteddata-stand-in";

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[1 + NonceSize + TagSize + userData.Length];
        output[0] = Version;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(1 + NonceSize + TagSize), output.AsSpan(1 + NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != Version)
        {
            throw new CryptographicException("The data is not protected data.");
        }

        var output = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), output, optionalEntropy);
        return output;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var info = scope == DataProtectionScope.CurrentUser
            ? $"ProtectedData CurrentUser {Environment.UserName}"
            : "ProtectedData LocalMachine";
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, MachineSecret(), 32,
            salt: [], info: Text.Encoding.UTF8.GetBytes(info));
    }

    private static byte[] MachineSecret()
    {
        foreach (var file in MachineIdFiles)
        {
            if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id)
            {
                return Text.Encoding.UTF8.GetBytes(id);
            }
        }

        // No machine id: a random key made once, readable by root only.
        var keyFile = Path.Combine(KeyFolder, "machine.key");
        if (!File.Exists(keyFile))
        {
            Directory.CreateDirectory(KeyFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var stream = new FileStream(keyFile, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            stream.Write(RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(keyFile);
    }
}
