using System.Globalization;
using System.Text;
using PelroNo.Core.Diagnostics;
using PelroNo.Core.Logs;
using PelroNo.Core.Status;

namespace PelroNo.Core.Ui;

/// <summary>
/// Raport do schowka za przyciskiem "Kopiuj raport" w oknie diagnostycznym.
///
/// To zwykły tekst, nie JSON: raport wkleja osoba, do czatu lub notatek
/// zgłoszenia, i ma być czytelny bez narzędzi. Nazwy pól są
/// więc angielskie i stabilne.
///
/// Raport zawiera identyfikatory urządzenia i nazwy drukarek; cały tekst
/// przechodzi na końcu przez <see cref="SecretRedactor"/>.
/// </summary>
public static class SupportReport
{
    /// <summary>Ile najświeższych zdarzeń wchodzi do raportu.</summary>
    public const int MaxLogLines = 100;

    public static string Build(AgentStatus status, IEnumerable<AgentLogEvent> logs, DateTimeOffset now, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(logs);

        var text = new StringBuilder();
        // Raport czyta osoba w dowolnej strefie, więc czasy są w UTC.
        text.AppendLine(CultureInfo.InvariantCulture, $"PelroNo {status.AgentVersion}");
        // A fixed format with the invariant culture keeps the report the same whatever the UI
        // language.
        Add("Time (UTC)", now.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // The headline follows the UI culture, so the State line can be Polish while the labels
        // stay English.
        Add("State", StatusSummary.From(status, now, culture).Headline);
        Add("Server", status.Server);
        Add("Computer", status.MachineName);
        Add("Paired", status.Paired ? "yes" : "no");
        Add("Device id", status.DeviceId);
        Add("Device name", status.DeviceName);
        Add("Company", status.CompanyName);
        Add("Workstations", string.Join(", ", status.Workstations));
        Add("Connection", status.Connection.ToString());
        Add("Torvedor reachable", status.ServerReachable ? "yes" : "no");
        Add("Jobs from Torvedor", status.JobsAvailable ? "yes" : "not on this server");
        Add("Last contact (UTC)", status.LastContactAt?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // A null LatestVersion leaves a trailing space after the state.
        Add("Update", status.Update is { } u ? $"{u.State} {u.LatestVersion}" : null);

        text.AppendLine("Printers:");
        foreach (PrinterView p in status.Printers)
            text.AppendLine(CultureInfo.InvariantCulture,
                $"  {p.Name} | {p.Port} | {p.Driver} | {p.Language}{(p.LanguageConfirmed ? " (confirmed)" : string.Empty)} | {p.State} | id {p.Id}");
        text.AppendLine("Skipped:");
        foreach (SkippedPrinterView s in status.Skipped)
            text.AppendLine(CultureInfo.InvariantCulture, $"  {s.Name} | {s.Port} | {s.Reason}{(s.DuplicateOf is null ? string.Empty : " of " + s.DuplicateOf)}");

        text.AppendLine("Log (newest first):");
        // Take assumes newest-first input, so only the latest 100 events are included.
        foreach (AgentLogEvent e in logs.Take(MaxLogLines))
        {
            string details = string.IsNullOrEmpty(e.Details) ? string.Empty : " | " + e.Details;
            text.AppendLine(CultureInfo.InvariantCulture,
                $"  {e.Timestamp.UtcDateTime:yyyy-MM-dd HH:mm:ss} {e.Level.ToString().ToUpperInvariant()} {e.Code} {e.Message}{details}");
        }

        // Ostatnia linia obrony: log może zawierać token, dlatego cały raport przechodzi przez redakcję.
        return SecretRedactor.Redact(text.ToString()) ?? string.Empty;

        // Null, empty or whitespace values print as "-", so every label always appears and lines
        // line up.
        void Add(string label, string? value) => text.Append(label).Append(": ").AppendLine(string.IsNullOrWhiteSpace(value) ? "-" : value);
    }
}
