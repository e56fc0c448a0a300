namespace PelroNo.Core.Status;

/// <summary>
/// What the agent publishes about itself, for the window and the tray.
/// </summary>
public sealed record AgentInfo
{
    /// <summary>
    /// Default used until the agent fills in its real version.
    /// </summary>
    public string AgentVersion { get; init; } = "0.0.0";
    /// <summary>
    /// Empty until the agent knows its server address.
    /// </summary>
    public string Server { get; init; } = "";
    /// <summary>
    /// Empty until the agent fills in the machine name.
    /// </summary>
    public string MachineName { get; init; } = "";

    // Carries {host} for the one-click pairing link.
    public string PairingUrlTemplate { get; init; } = "";
}
