namespace PelroNo.Core.Contract;

/// <summary>How reading a server message went.</summary>
public enum ParseOutcome
{
    Ok,
    /// <summary>
    /// The message was readable, but its type is not among MessageTypes.
    /// </summary>
    UnknownType,
    Invalid
}
