namespace PelroNo.Core.Jobs;

/// <summary>
/// Why a spooling attempt failed.
/// </summary>
public enum PrintBackendError
{
    /// <summary>
    /// Maps to PRN-001 in the event log.
    /// </summary>
    AccessDenied,
    /// <summary>
    /// Maps to PRN-005 in the event log.
    /// </summary>
    PrinterOffline,
    PrinterNotFound,
    Other,
    /// <summary>
    /// The document cannot be opened or drawn (a PDF the renderer rejects). Maps to PRN-004.
    /// </summary>
    InvalidDocument
}
