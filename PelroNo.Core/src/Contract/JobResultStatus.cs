namespace PelroNo.Core.Contract;

/// <summary>
/// The printing job's result status in the body of the result submission: 'printed' or 'failed'.
/// </summary>
public enum JobResultStatus
{
    /// <summary>
    /// Sent to the server as the lowercase strings 'printed' and 'failed'.
    /// </summary>
    Printed,
    Failed
}
