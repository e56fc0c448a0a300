using System.Globalization;

namespace PelroNo.Core.Logs;

/// <summary>
/// The device event log: turns a code into an <see cref="AgentLogEvent"/> with the catalogue's
/// texts in one culture, keeps the latest events for the tray, tells listeners and hands each
/// event to the <see cref="LogShipper"/>. Safe to write from any thread.
/// </summary>
public sealed class EventLog : IEventLog
{
    /// <summary>Events kept in <see cref="Recent"/>.</summary>
    private const int RecentCapacity = 500;

    private readonly TimeProvider _time;
    private readonly CultureInfo _culture;
    private readonly LogShipper _shipper;
    /// <summary>Guards _recent.</summary>
    private readonly Lock _gate = new();
    /// <summary>Newest first.</summary>
    private readonly LinkedList<AgentLogEvent> _recent = new();

    public EventLog(TimeProvider time, CultureInfo culture, LogShipper shipper)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(shipper);
        _time = time;
        _culture = culture;
        _shipper = shipper;
    }

    /// <summary>Raised after each event is recorded, on the writing thread.</summary>
    public event EventHandler<AgentLogEvent>? Written;

    /// <summary>The latest events, newest first (at most 500).</summary>
    public IReadOnlyList<AgentLogEvent> Recent
    {
        get
        {
            using (_gate.EnterScope()) return [.. _recent];
        }
    }

    /// <inheritdoc />
    /// <exception cref="KeyNotFoundException"><paramref name="code"/> is not in the catalogue.</exception>
    public void Write(string code, IReadOnlyDictionary<string, string>? parameters = null, string? details = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        var text = LogCatalogue.Format(code, _culture, parameters);
        var logEvent = new AgentLogEvent(
            _time.GetUtcNow(), LogCatalogue.Entries[code].Level, code, text.Message, text.WhatToDo, details, parameters);

        using (_gate.EnterScope())
        {
            _recent.AddFirst(logEvent);
            if (_recent.Count > RecentCapacity) _recent.RemoveLast();
        }

        // Queued before the listeners run, so a failing listener cannot keep it from the server.
        _shipper.Enqueue(logEvent);
        Written?.Invoke(this, logEvent);
    }
}
