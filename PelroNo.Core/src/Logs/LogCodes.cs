namespace PelroNo.Core.Logs;

/// <summary>
/// The device event log codes — the same closed set the server accepts at
/// <c>POST /api/devices/me/logs/</c>. The sentences in the UI come from these codes' catalog,
/// <see cref="LogCatalogue"/>.
/// </summary>
public static class LogCodes
{
    /// <summary>Internet/server connection broken (after the retry grace period).</summary>
    public const string Net001 = "NET-001";

    /// <summary>Proxy/firewall seems to be preventing the online connection (after the retry grace period).</summary>
    public const string Net002 = "NET-002";

    /// <summary>
    /// A network code without a description here; keep the value in line with the server's accepted
    /// set.
    /// </summary>
    public const string Net003 = "NET-003";

    /// <summary>Connection code expired or unclear — a new code is needed (pairing phase only).</summary>
    public const string Auth001 = "AUTH-001";

    /// <summary>Device has been unpaired or its connection has been revoked.</summary>
    public const string Auth002 = "AUTH-002";

    /// <summary>
    /// Pairing event code; the server accepts only codes from this closed set.
    /// </summary>
    public const string Pair001 = "PAIR-001";

    /// <summary>Printing job refused: printer locked or driver access error.</summary>
    public const string Prn001 = "PRN-001";

    /// <summary>Printer is offline.</summary>
    public const string Prn005 = "PRN-005";

    /// <summary>
    /// Printing event code; its wording comes from the UI text catalog.
    /// </summary>
    public const string Prn002 = "PRN-002";

    /// <summary>Printing job failed 3x on the device — the job is cancelled.</summary>
    public const string Prn003 = "PRN-003";

    /// <summary>Printing required PDF converter component is missing or faulty.</summary>
    public const string Prn004 = "PRN-004";

    /// <summary>No printing device found in this workstation — the printing job was not claimed.</summary>
    public const string Prn006 = "PRN-006";

    /// <summary>There is no printer for this printing job's model.</summary>
    public const string Prn007 = "PRN-007";

    /// <summary>Unknown printing error.</summary>
    public const string Prn008 = "PRN-008";

    /// <summary>The event log itself is not working.</summary>
    public const string Log001 = "LOG-001";

    /// <summary>Agent update failed.</summary>
    public const string Upd001 = "UPD-001";

    /// <summary>Agent update installer not trusted.</summary>
    public const string Upd002 = "UPD-002";
}
