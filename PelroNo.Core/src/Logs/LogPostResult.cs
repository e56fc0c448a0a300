namespace PelroNo.Core.Logs;

/// <summary>What one log upload tells the shipper to do with the batch it sent.</summary>
public enum LogPostResult
{
    /// <summary>Stored by the server: drop the batch from the queue.</summary>
    Accepted,

    /// <summary>The server could not be reached or failed: keep the batch and try again later.</summary>
    RetryLater,

    /// <summary>The server refused the batch itself: drop it, sending it again cannot help.</summary>
    Rejected,

    /// <summary>The server answered device_log_quota_exceeded: drop the batch.</summary>
    QuotaExceeded
}
