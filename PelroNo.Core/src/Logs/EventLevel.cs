namespace PelroNo.Core.Logs;

/// <summary>
/// The event's level: warning = the customer's attention is near, error = the attention is needed.
/// </summary>
public enum EventLevel
{
    Info,
    Warning,
    /// <summary>
    /// Shown in the logs view's "Only error records" filter.
    /// </summary>
    Error
}
