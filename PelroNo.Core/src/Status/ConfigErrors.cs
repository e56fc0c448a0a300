namespace PelroNo.Core.Status;

/// <summary>
/// The values of <see cref="AgentStatus.ConfigError"/> (<c>UiKeys.StatusServerMissing</c>
/// / <c>UiKeys.StatusServerInvalid</c>): a failure the user cannot fix from the device.
/// </summary>
public static class ConfigErrors
{
    /// <summary>There is no server address.</summary>
    public const string ServerMissing = "server_missing";

    /// <summary>A server address was received but is unusable.</summary>
    public const string ServerInvalid = "server_invalid";

    /// <summary>A server address was received but is not secure.</summary>
    public const string ServerInsecure = "server_insecure";
}
