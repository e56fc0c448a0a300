using PelroNo.Core.Logs;

namespace PelroNo.Core.Ui;

/// <summary>
/// Filtrowanie dziennika zdarzeń używane przez okno (zakładki i przełączniki).
/// </summary>
public static class LogFilter
{
    /// <param name="events">Zdarzenia najświeższe pierwsze.</param>
    /// <param name="errorsOnly">Przełącznik "tylko błędy".</param>
    /// <param name="todayOnly">
    /// Przełącznik "dziś", liczony w strefie <paramref name="zone"/>, nie w UTC.
    /// </param>
    /// <param name="zone">Strefa używana do obcięcia daty.</param>
    public static IReadOnlyList<AgentLogEvent> Apply(IEnumerable<AgentLogEvent> events, bool errorsOnly, bool todayOnly, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(zone);

        // The date is taken in the given zone, so an event at 23:30 UTC can fall on the next local
        // day.
        DateTime today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // The input order is kept, so newest-first input stays newest-first.
        return [.. events.Where(e =>
            (!errorsOnly || e.Level == EventLevel.Error) &&
            (!todayOnly || TimeZoneInfo.ConvertTime(e.Timestamp, zone).Date == today))];
    }
}
