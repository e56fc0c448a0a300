namespace PelroNo.Core.Contract;

/// <summary>
/// Device API paths. One place of truth, so the spelling is not in the code in twenty places.
/// Path parameters (id) are filled in at the endpoint client as <c>String.Format</c>
/// arguments; the rest is targeted with <c>Uri(baseUri, path)</c>.
/// </summary>
public static class ApiPaths
{
    public const string Pairing = "/api/devices/pairing/";
    /// <summary>
    /// {0} is the pairing id.
    /// </summary>
    public const string PairingStatus = "/api/devices/pairing/{0}/";
    public const string Printers = "/api/devices/me/printers/";
    public const string Config = "/api/devices/me/config/";
    public const string PendingJobs = "/api/devices/jobs/pending/";
    /// <summary>
    /// {0} is the job id.
    /// </summary>
    public const string Claim = "/api/devices/jobs/{0}/claim/";
    /// <summary>
    /// {0} is the job id, the same one that was claimed.
    /// </summary>
    public const string Result = "/api/devices/jobs/{0}/result/";
    public const string Unpair = "/api/devices/me/unpair/";
    public const string Logs = "/api/devices/me/logs/";
    public const string UpdatesLatest = "/api/devices/updates/latest/";
    /// <summary>
    /// The device id is appended directly after the trailing slash.
    /// </summary>
    public const string WebSocket = "/ws/devices/"; // + device_id

    /// <summary>The header carrying the pairing poll secret.</summary>
    public const string PollSecretHeader = "X-Poll-Secret";

    /// <summary>
    /// Header names for the agent and Windows version values.
    /// </summary>
    public const string AgentVersionHeader = "X-Agent-Version";
    public const string WindowsVersionHeader = "X-Windows-Version";

    /// <summary>The authorization scheme is <c>Device</c>, not <c>Bearer</c>.</summary>
    public const string AuthScheme = "Device";
}
