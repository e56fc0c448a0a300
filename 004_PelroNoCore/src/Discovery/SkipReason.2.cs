namespace PelroNo.Core.Discovery;

/// <summary>Why a printer was left out of the registered list.</summary>
public enum SkipReason
{
    Virtual,
    Fax,
    /// <summary>
    /// The same printer was already listed, so it is registered only once.
    /// </summary>
    Duplicate
}
