using System.Globalization;
using System.Text;

namespace PelroNo.Core.Logs;

/// <summary>
/// Writes each event as one line to <c>pelrono-yyyy-MM-dd.log</c> in a folder, one file per local
/// day of the given clock: the first write after midnight opens the next day's file. Safe to
/// write from any thread; writes after <see cref="Dispose"/> are ignored.
/// </summary>
public sealed class DailyFileLog : IDisposable
{
    private readonly string _directory;
    private readonly TimeProvider _time;
    /// <summary>Guards _writer, _day and _disposed.</summary>
    private readonly Lock _gate = new();
    private StreamWriter? _writer;
    private DateOnly _day;
    private bool _disposed;

    public DailyFileLog(string directory, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(time);
        _directory = directory;
        _time = time;
    }

    /// <summary>Appends the event to today's file.</summary>
    public void Write(AgentLogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        var now = _time.GetLocalNow();
        var day = DateOnly.FromDateTime(now.DateTime);
        // Details may span lines (e.g. an exception); the file keeps one line per event.
        string details = logEvent.Details is null ? string.Empty : " | " + logEvent.Details.ReplaceLineEndings(" ");
        string line = string.Create(CultureInfo.InvariantCulture,
            $"{TimeZoneInfo.ConvertTime(logEvent.Timestamp, _time.LocalTimeZone):yyyy-MM-dd HH:mm:ss zzz} {logEvent.Level} {logEvent.Code} {logEvent.Message}{details}");

        using (_gate.EnterScope())
        {
            if (_disposed) return;
            if (_writer is null || day != _day)
            {
                _writer?.Dispose();
                string path = Path.Combine(_directory, $"pelrono-{day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log");
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false))
                {
                    AutoFlush = true,
                };
                _day = day;
            }

            _writer.WriteLine(line);
        }
    }

    /// <summary>Closes the open file.</summary>
    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }
}
