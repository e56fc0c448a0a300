namespace PelroNo.Core.Discovery;

/// <summary>
/// Tracks what has already been reported so the same printer list + selections are sent once per
/// change. Thread-safe; shared across every scan (local "print-to-Torvedor" events, the service's
/// 30s polling, "scan printers now"). Reset on reconnect or drained-spool delivery (after
/// <see cref="MarkSent"/>).
/// </summary>
public sealed class PrinterListChangeTracker
{
    private readonly Lock _gate = new();
    private string? _lastSent;
    private string? _lastSentKey;
    private string? _rejectedKey;

    /// <summary>
    /// Hash of the last list sent to the broker, or null when a new send must be forced (after
    /// Reset, after a drained queue was delivered, or before anything was sent).
    /// </summary>
    public string? LastSentHash
    {
        get { lock (_gate) return _lastSent; }
    }

    /// <summary>
    /// True when this exact list + selection state should be reported — i.e. it differs from
    /// whatever was last sent (or rejected). A failed/rejected send is retried on the 30s poll
    /// even if nothing changed, and the first event/poll after a service restart always sends.
    /// </summary>
    public bool NeedsSending(PrinterScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        var key = KeyOf(scan);
        // Two separate exclusions: a key equal to the last delivered one is not resent, and a key
        // equal to the last rejected one is not retried until the list or a selection changes the
        // key.
        lock (_gate) return !string.Equals(_lastSentKey, key, StringComparison.Ordinal) && !string.Equals(_rejectedKey, key, StringComparison.Ordinal);
    }

    /// <summary>
    /// Record that this exact list + selection state was delivered, so subsequent events of any
    /// flavour (spooler PRINT events, the 30s poll) with an unchanged state no longer resend.
    /// </summary>
    public void MarkSent(PrinterScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        var key = KeyOf(scan);
        lock (_gate)
        {
            // The hash is kept apart from the key so LastSentHash reports only the list, while
            // resend decisions also cover per-printer states.
            _lastSent = scan.ListHash;
            _lastSentKey = key;
            // A successful delivery clears any earlier rejection, so a later return to that
            // rejected state is sent again.
            _rejectedKey = null;
        }
    }

    /// <summary>
    /// Only the most recent rejection is remembered; rejecting a second key makes the first one
    /// sendable again.
    /// </summary>
    public void MarkRejected(PrinterScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        var key = KeyOf(scan);
        lock (_gate) _rejectedKey = key;
    }

    /// <summary>
    /// Clears all three fields together, so the next NeedsSending returns true for any scan,
    /// including one previously rejected.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _lastSent = null;
            _lastSentKey = null;
            _rejectedKey = null;
        }
    }

    // Only fields that affect what the broker stores — never exhaustive printer lists.
    private static string KeyOf(PrinterScan scan) =>
        scan.ListHash + "|" + string.Join(",", scan.Registered
            .Select(p => $"{p.Id}={p.State}")
            .Order(StringComparer.Ordinal));
}
