/*
 * Turns an agent status snapshot into a tray colour, headline, detail, optional notice and
 * tooltip, all localized through UiText. From tests conditions in priority order and returns at
 * the first match: missing status, configuration error, pairing problems, lost connection, offline
 * printers, then all good. Only the paired and reachable results carry a notice. RelativeTime
 * formats the last-contact detail, and PolishPlural picks the printer-count wording.
 */
using System.Globalization;
using PelroNo.Core.Connection;
using PelroNo.Core.Logs;
using PelroNo.Core.Status;
using PelroNo.Core.Updates;

namespace PelroNo.Core.Ui;

/// <summary>
/// Zwięzłe podsumowanie stanu agenta dla ikony w zasobniku i okna. Obsługuje warianty PL i EN.
/// Jedna decyzja na wyświetlacz (headline/detail/notice/tooltip).
/// </summary>
public sealed record StatusSummary(
    TrayColor Color,
    string Headline,
    string Detail,
    string? Notice,
    string Tooltip)
{
    public static StatusSummary From(AgentStatus? status, DateTimeOffset now, CultureInfo culture)
    {
        // Culture is checked here because Make later passes it on with the null-forgiving
        // operator.
        ArgumentNullException.ThrowIfNull(culture);

        string Text(string key) => UiText.Get(key, culture);

        if (status is null)
            return Make(TrayColor.Red, Text("status.service_down"), Text("status.service_down.detail"), culture: culture);
        // The exact "server_missing" code gets its own headline; any other non-null error falls to
        // the next branch.
        if (status.ConfigError is "server_missing")
            return Make(TrayColor.Red, Text("status.server_missing"), Text("status.server_missing.detail"), culture: culture);
        if (status.ConfigError is not null)
            return Make(TrayColor.Red, Text("status.server_invalid"), Text("status.server_missing.detail"), culture: culture);

        // Built up front but used only on the paired, reachable paths; red results drop it.
        string? updateNotice =
            status.Update is { State: UpdateCheckState.UpdateAvailable } u && u.LatestVersion is not null
                ? UiText.Format("status.update_available", culture, u.LatestVersion)
                : null;

        if (!status.Paired)
        {
            // Revocation outranks a pending pairing code, which in turn outranks reachability.
            if (status.RevokedInTorvedor)
                return Make(TrayColor.Red, Text("status.revoked"), Text("status.revoked.detail"), culture: culture);
            if (status.PairingCode is not null)
                return Make(TrayColor.Red, Text("status.not_paired"), Text("status.not_paired.detail"), culture: culture);
            if (!status.ServerReachable)
                return Make(TrayColor.Red, Text("status.no_connection"), NoConnectionDetail(status, now, culture), culture: culture);
            return Make(TrayColor.Red, Text("status.not_paired"), Text("status.waiting_code"), culture: culture);
        }

        if (!status.ServerReachable)
            return Make(TrayColor.Red, Text("status.no_connection"), NoConnectionDetail(status, now, culture), culture: culture);

        // With jobs unavailable, that text comes first and the update notice, if any, follows it.
        string? notice = status.JobsAvailable
            ? updateNotice
            : Join(UiText.Get("status.jobs_unavailable", culture), updateNotice);
        string detail = UiText.Format("status.all_ok.detail", culture,
            status.LastContactAt is { } last ? RelativeTime.Format(last, now, culture) : UiText.Get("time.never", culture));
        // Any state other than Online counts, so a single offline printer turns the tray yellow.
        int badPrinters = status.Printers.Count(p => p.State != Discovery.PrinterState.Online);
        if (badPrinters > 0)
        {
            // Polish has three forms, so 3 and 22 pick "few" while 12 and 25 pick "many"; English
            // keeps only one versus many.
            string key = LogCatalogue.IsPolish(culture)
                ? PolishPlural.Choose(badPrinters, "status.printers_offline.one", "status.printers_offline.few", "status.printers_offline.many")
                : badPrinters == 1 ? "status.printers_offline.one" : "status.printers_offline.many";
            return Make(TrayColor.Yellow, UiText.Format(key, culture, badPrinters), detail, notice, culture);
        }

        return Make(TrayColor.Green, UiText.Get("status.all_ok", culture), detail, notice, culture);
    }

    /// <summary>"Ostatni kontakt: ..." lub "nigdy", widoczne tylko przy braku połączenia.</summary>
    private static string NoConnectionDetail(AgentStatus status, DateTimeOffset now, CultureInfo culture) =>
        status.LastContactAt is { } last
            ? UiText.Format("status.no_connection.detail", culture, RelativeTime.Format(last, now, culture))
            : UiText.Get("status.no_connection.detail_never", culture);

    /// <summary>
    /// Both present gives "a b"; otherwise whichever is non-null is returned.
    /// </summary>
    private static string Join(string? a, string? b) => a is not null && b is not null ? $"{a} {b}" : a ?? b!;

    /// <summary>
    /// The tooltip is derived from the headline alone; every caller in From passes the
    /// already-checked culture.
    /// </summary>
    private static StatusSummary Make(TrayColor color, string headline, string detail, string? notice = null, CultureInfo? culture = null) =>
        new(color, headline, detail, notice, UiText.Format("status.tooltip", culture!, headline));
}
