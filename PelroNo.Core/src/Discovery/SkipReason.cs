namespace PelroNo.Core.Discovery;

/// <summary>
/// Why a discovered printer is NOT a registrable candidate. Field-based (attributes → status),
/// resolved before port classification so a port-and-field rule can consume the reasons it
/// owns: <see cref="Disabled"/> meaning "registrable but switched off" (a disconnected RDP
/// device, or one errored but not offline) is the canonical example.
/// </summary>
public enum SkipReason
{
    /// <summary>Virtual — PDF/XPS/Fax/OneNote — not registered with UP.</summary>
    Virtual = 1,

    /// <summary>
    /// Not registered: the broker sees no enrolled agent for this port, UP reports a different
    /// owner (stays skipped from here on), or the same printer is already registered under
    /// another port. The agent can't enroll — only its physical owner's Add to Torvedor
    /// (re-plugging) creates the agent.
    /// </summary>
    Unavailable = 2,

    /// <summary>User turned Select printers off for it — nothing to toggle while off.</summary>
    Disabled = 3,

    /// <summary>
    /// Machine-local inventory, never broker-registered. Claimed by another local printer
    /// (same name + driver family) → clicking Add could BLOCK waiting for that printer's bytes.
    /// </summary>
    ConflictsWithLocal = 4,

    /// <summary>
    /// Machine-local inventory, never broker-registered (above). Still held by THIS user's print
    /// session → adding it does nothing answerable; an OFFLINE WSD one would backend-queue there.
    /// </summary>
    ActiveInOurSession = 5,

    /// <summary>machine-local LPT/COM device or lpd:// attachment — never network printers.</summary>
    LocalPort = 6,

    Fax = 7,

    /// <summary>
    /// The same printer was already listed, so it is registered only once.
    /// </summary>
    Duplicate = 8,
}
