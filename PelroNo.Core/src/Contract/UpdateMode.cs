namespace PelroNo.Core.Contract;

/// <summary>Update mode: auto — the device itself chooses the time and updates, manual — on the user's command.</summary>
public enum UpdateMode
{
    Auto,
    /// <summary>
    /// Updates run only on the user's command.
    /// </summary>
    Manual
}
