namespace PelroNo.Core.Connection;

/// <summary>
/// Storage of the device credentials. The device token is a secret: implementations keep it
/// protected by the operating system.
/// </summary>
public interface ITokenStore
{
    /// <summary>Reads the stored credentials; null if none exist (not paired) or they cannot be read.</summary>
    DeviceCredentials? Load();

    /// <summary>Stores the credentials, replacing the previous ones.</summary>
    void Save(DeviceCredentials credentials);

    /// <summary>Deletes the stored credentials. No error if nothing is stored.</summary>
    void Delete();
}
