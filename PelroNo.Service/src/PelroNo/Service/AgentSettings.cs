namespace PelroNo.Service;

/// <summary>
/// Deployment settings bound from the <c>PelroNo</c> configuration section.
/// </summary>
internal sealed class AgentSettings
{
    /// <summary>
    /// Transport security is mandatory and a process-level configuration file cannot undo it.
    /// Retained only so a stale file binds to nothing rather than to a removed feature.
    /// </summary>
    public const bool HonourAllowInsecure = false;

    /// <summary>Retained for deserialisation of existing files; never read.</summary>
    public bool AllowInsecure { get; set; } = HonourAllowInsecure;

    /// <summary>
    /// Empty by default; TorvedorServer.Create treats an empty value as missing and the service
    /// starts in inert mode.
    /// </summary>
    public string Server { get; set; } = string.Empty;

    /// <summary>
    /// Empty means updates come from the server API instead of a separate feed.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    public string PairingUrlTemplate { get; set; } = string.Empty;
}
