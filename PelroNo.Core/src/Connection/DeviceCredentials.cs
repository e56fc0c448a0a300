namespace PelroNo.Core.Connection;

/// <summary>
/// The device's identity and bearer token. ToString masks the token.
/// </summary>
public sealed record DeviceCredentials(string DeviceId, string Token, string? CompanyName)
{
    /// <summary>
    /// Keeps the token out of logs; the record's generated ToString would print it.
    /// </summary>
    public override string ToString() => $"DeviceCredentials {{ DeviceId = {DeviceId}, Token = ***, CompanyName = {CompanyName} }}";
}
