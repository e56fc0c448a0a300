/*
 * Turns text keys into the Polish or English wording for the window, the tray and the
 * notifications, using one static table of (Pl, En) pairs built when the class is first used. The
 * shown code only reads that table after building it. Every public method goes through Get, so the
 * null-culture check, the unknown-key exception and the language choice happen in one place.
 * Format adds string.Format on top of Get. The remaining helpers turn discovery and job enums,
 * paper-size strings and printer languages into labels, and unlisted enum values fall back to a
 * default key instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PelroNo.Core.Discovery;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;

namespace PelroNo.Core.Ui;

/// <summary>
/// Every piece of text the user sees in the window, the tray and the
/// notifications. One table, two languages, no framework.
///
/// Polish texts go to Polish cultures, English texts to all others.
/// An unknown key throws.
/// </summary>
public static class UiText
{
    /// <summary>
    /// Exposes the key set of the same dictionary Get reads, so enumerating it lists exactly the
    /// keys Get accepts. Keys are compared ordinally, so case matters: "App.Name" is not
    /// "app.name".
    /// </summary>
    public static IReadOnlyCollection<string> Keys => Texts.Keys;

    /// <summary>
    /// The table holds exactly one pair per key and no per-culture fallback chain. A key missing
    /// from the table fails loudly here rather than showing an empty label.
    /// </summary>
    public static string Get(string key, CultureInfo culture)
    {
        // The culture is checked before the lookup, so a null culture throws ArgumentNullException
        // even when the key is also unknown.
        ArgumentNullException.ThrowIfNull(culture);
        // The lookup is ordinal and case-sensitive. A null key makes Dictionary.TryGetValue throw
        // ArgumentNullException rather than reach the KeyNotFoundException below.
        if (!Texts.TryGetValue(key, out var text))
            throw new KeyNotFoundException($"Unknown UI text '{key}'.");
        // Takes the Pl half of the pair when LogCatalogue.IsPolish accepts the culture, and the En
        // half otherwise. For "nav.logs" that gives "Logi" or "Logs".
        return LogCatalogue.IsPolish(culture) ? text.Pl : text.En;
    }

    /// <summary>
    /// The culture both chooses the template and formats the arguments, so numbers and dates inside
    /// {0} follow the same culture as the words. For example, Format("status.printers_offline.few",
    /// pl-PL, 3) gives "3 drukarki offline". The caller must choose among the .one/.few/.many keys,
    /// because this method does not. Too few arguments for the placeholders throws FormatException
    /// from string.Format, and extra arguments are ignored.
    /// </summary>
    public static string Format(string key, CultureInfo culture, params object[] args) =>
        string.Format(culture, Get(key, culture), args);

    /// <summary>
    /// The enum type is fully qualified because, inside this class, the bare name SkipReason refers
    /// to this method. Fax and Duplicate get their own labels, and every other value, listed or
    /// not, falls to the "Virtual" text. A Duplicate with a null duplicateOf shows "?", for example
    /// "Duplicate of \"?\"" in English.
    /// </summary>
    public static string SkipReason(PelroNo.Core.Discovery.SkipReason reason,
        string? duplicateOf, CultureInfo culture) => reason switch
    {
        PelroNo.Core.Discovery.SkipReason.Fax => Get("prn.skip.fax", culture),
        PelroNo.Core.Discovery.SkipReason.Duplicate =>
            Format("prn.skip.duplicate", culture, duplicateOf ?? "?"),
        _ => Get("prn.skip.virtual", culture),
    };

    /// <summary>
    /// Only Offline and Error are named. Every other state, including values added to the enum
    /// later, is shown as "Online", so a new problem state would show as online until it gets its
    /// own case here.
    /// </summary>
    public static string PrinterState(Discovery.PrinterState state, CultureInfo culture) => state switch
    {
        Discovery.PrinterState.Offline => Get("prn.state.offline", culture),
        Discovery.PrinterState.Error => Get("prn.state.error", culture),
        _ => Get("prn.state.online", culture),
    };

    /// <summary>
    /// Normalises a free-form paper-size string into a display label, so differently written inputs
    /// show the same way.
    /// </summary>
    public static string PaperSize(string? paper, CultureInfo culture)
    {
        // Trimming and lowercasing first lets " A4 ", "a4" and "A4" all match the same case below.
        // A null paper keeps value null through the null-conditional chain.
        var value = paper?.Trim().ToLowerInvariant();
        // The cases are tried in order. Null, and any string that trims to empty (so whitespace
        // only), gives the "size not set" text. "a4"/"a6" become "A4"/"A6". Because that case
        // comes before the 'x' test, those two never get " mm". Any other value containing a
        // lowercase 'x' after lowering has every 'x' replaced by '×' and " mm" appended: " 100X150
        // " becomes "100×150 mm", and "4x6" becomes "4×6 mm" whatever unit was meant. Anything
        // else, such as "Letter", is returned lowercased as "letter". Only the unset case depends
        // on the culture.
        return value switch
        {
            null or "" => Get("prn.paper.unset", culture),
            "a4" or "a6" => value.ToUpperInvariant(),
            _ when value.Contains('x', StringComparison.Ordinal) =>
                value.Replace('x', '×') + " mm",
            _ => value,
        };
    }

    /// <summary>
    /// Builds a "LANGUAGE · paper" label from the enum member's name in upper case, which is never
    /// translated, followed by the PaperSize result. A member named Pdf with paper "100x150" would
    /// give "PDF · 100×150 mm", and with no paper in English "PDF · size not set".
    /// </summary>
    public static string TorvedorFormat(PrinterLanguage language, string? paper, CultureInfo culture) =>
        language.ToString().ToUpperInvariant() + " · " + PaperSize(paper, culture);

    /// <summary>
    /// Printed and Failed map to their own texts, and every other outcome value is labelled
    /// "Skipped". The Jobs. prefix is needed because the bare name JobOutcome inside this class
    /// means this method.
    /// </summary>
    public static string JobOutcome(Jobs.JobOutcome outcome, CultureInfo culture) => outcome switch
    {
        Jobs.JobOutcome.Printed => Get("jobs.printed", culture),
        Jobs.JobOutcome.Failed => Get("jobs.failed", culture),
        _ => Get("jobs.skipped", culture),
    };

    // Polish first, English second.
    private static readonly Dictionary<string, (string Pl, string En)> Texts =
        new(StringComparer.Ordinal)
    {
        // app
        ["app.name"] = ("PelroNo", "PelroNo"),

        // navigation
        ["nav.connection"] = ("Połączenie", "Connection"),
        ["nav.printers"] = ("Drukarki", "Printers"),
        ["nav.logs"] = ("Logi", "Logs"),
        ["nav.jobs"] = ("Historia wydruków", "Job history"),
        ["nav.about"] = ("O programie", "About"),

        // Status headlines, the single sentence the person is left with.
        ["status.service_down"] = ("Usługa PelroNo nie działa", "The PelroNo service is not running"),
        ["status.service_down.detail"] = ("Okno czeka na usługę. Uruchom ponownie komputer albo zadzwoń do wsparcia.", "The window is waiting for the service. Restart the PC or call support."),
        ["status.server_missing"] = ("Brak adresu serwera Torvedor", "No Torvedor server address"),
        ["status.server_missing.detail"] = ("Zainstaluj program ponownie z adresem serwera albo poproś administratora.", "Install the program again with the server address, or ask an administrator."),
        ["status.server_invalid"] = ("Zły adres serwera Torvedor", "Wrong Torvedor server address"),
        ["status.not_paired"] = ("Niesparowany", "Not paired"),
        ["status.not_paired.detail"] = ("Wpisz ten kod w Torvedor na komputerze administratora.", "Type this code in Torvedor on the administrator's PC."),
        ["status.revoked"] = ("Odłączony w Torvedor", "Disconnected in Torvedor"),
        ["status.revoked.detail"] = ("Sparuj ponownie: kliknij „Otwórz Torvedor z kodem”.", "Pair again: click \"Open Torvedor with the code\"."),
        ["status.waiting_code"] = ("Czekam na kod z Torvedor…", "Waiting for a code from Torvedor…"),
        ["status.no_connection"] = ("Brak połączenia", "No connection"),
        ["status.no_connection.detail"] = ("Program łączy się ponownie sam. Ostatni kontakt {0}.", "The program connects again by itself. Last contact {0}."),
        ["status.no_connection.detail_never"] = ("Program łączy się ponownie sam.", "The program connects again by itself."),
        ["status.all_ok"] = ("Wszystko działa", "Everything works"),
        ["status.all_ok.detail"] = ("Torvedor odpowiada · ostatni kontakt {0}", "Torvedor answers · last contact {0}"),
        ["status.printers_offline.one"] = ("{0} drukarka offline", "{0} printer offline"),
        ["status.printers_offline.few"] = ("{0} drukarki offline", "{0} printers offline"),
        ["status.printers_offline.many"] = ("{0} drukarek offline", "{0} printers offline"),
        ["status.jobs_unavailable"] = ("Ten serwer Torvedor nie wysyła jeszcze wydruków. Program jest sparowany, zgłasza drukarki i wysyła logi.", "This Torvedor server does not send print jobs yet. The program is paired, reports printers and sends logs."),
        ["status.update_available"] = ("Nowa wersja {0} jest gotowa.", "New version {0} is ready."),
        ["status.tooltip"] = ("PelroNo — {0}", "PelroNo — {0}"),

        // Relative time, for "last contact 4 min ago".
        ["time.just_now"] = ("przed chwilą", "just now"),
        ["time.minutes"] = ("{0} min temu", "{0} min ago"),
        ["time.hours"] = ("{0} godz. temu", "{0} h ago"),
        ["time.day_one"] = ("{0} dzień temu", "{0} day ago"),
        ["time.days"] = ("{0} dni temu", "{0} days ago"),
        ["time.never"] = ("nigdy", "never"),

        // Connection screen.
        ["conn.code_label"] = ("Kod parowania", "Pairing code"),
        ["conn.valid_for"] = ("Ważny jeszcze {0}", "Valid for {0}"),
        ["conn.open_torvedor"] = ("Otwórz Torvedor z kodem", "Open Torvedor with the code"),
        ["conn.copy_code"] = ("Kopiuj kod", "Copy code"),
        ["conn.new_code"] = ("Nowy kod", "New code"),
        ["conn.other_pc.title"] = ("Administrator siedzi przy innym komputerze?", "Is the administrator at another PC?"),
        ["conn.other_pc.text"] = ("Podyktuj mu ten kod. Wpisze go w Torvedor: Ustawienia › Magazyn › Komputery › Dodaj komputer.", "Read the code out to them. They type it in Torvedor: Settings › Warehouse › Computers › Add computer."),
        ["conn.code_copied"] = ("Kod {0} skopiowany.", "Code {0} copied."),
        ["conn.torvedor_opened"] = ("Otwarto Torvedor w przeglądarce. Kod jest już wpisany.", "Torvedor opened in the browser. The code is already filled in."),
        ["conn.torvedor_opened_copied"] = ("Otwarto Torvedor. Kod {0} jest w schowku: wklej go w Torvedor.", "Torvedor opened. Code {0} is on the clipboard: paste it in Torvedor."),
        ["conn.no_link"] = ("Wpisz kod w Torvedor ręcznie.", "Type the code in Torvedor by hand."),
        ["conn.details"] = ("Szczegóły", "Details"),
        ["conn.company"] = ("Firma", "Company"),
        ["conn.device"] = ("Komputer", "Computer"),
        ["conn.device.hint"] = ("Nazwę zmienisz w Torvedor", "Change the name in Torvedor"),
        ["conn.workstations"] = ("Stanowiska", "Workstations"),
        ["conn.workstations.none"] = ("Brak — dokończ kreator w Torvedor", "None — finish the wizard in Torvedor"),
        ["conn.workstations.none.hint"] = ("Otwórz stanowisko i wybierz ten komputer", "Open a workstation and pick this PC"),
        ["conn.disconnect"] = ("Odłącz od Torvedor", "Disconnect from Torvedor"),
        ["conn.disconnect.hint"] = ("Tylko administrator Windows", "Windows administrator only"),
        ["conn.disconnect.button"] = ("Odłącz", "Disconnect"),
        ["conn.disconnect.dialog.title"] = ("Odłączyć ten komputer od Torvedor?", "Disconnect this PC from Torvedor?"),
        ["conn.disconnect.dialog.text"] = ("Drukowanie na tym stanowisku przestanie działać. Żeby wrócić, trzeba sparować komputer jeszcze raz. Wymaga uprawnień administratora Windows.", "Printing on this workstation stops. To come back, the PC must be paired again. Needs Windows administrator rights."),
        ["conn.disconnect.denied"] = ("Odłączyć może tylko administrator Windows.", "Only a Windows administrator can disconnect."),
        ["conn.disconnect.done"] = ("Komputer odłączony. Program pokazuje nowy kod.", "PC disconnected. The program shows a new code."),
        ["conn.paired"] = ("Sparowano z Torvedor.", "Paired with Torvedor."),

        // Printers screen.
        ["prn.refresh"] = ("Odśwież teraz", "Refresh now"),
        ["prn.refreshed_at"] = ("Odświeżono o {0}", "Refreshed at {0}"),
        ["prn.empty"] = ("Nie znaleziono drukarek. Zainstaluj drukarkę w Windows i kliknij „Odśwież teraz”.", "No printers found. Install the printer in Windows and click \"Refresh now\"."),
        ["prn.test"] = ("Wydruk testowy", "Test print"),
        ["prn.testing"] = ("Drukuje…", "Printing…"),
        ["prn.test_ok"] = ("Test: wydrukowano", "Test: printed"),
        ["prn.test_failed"] = ("Test: błąd", "Test: failed"),
        ["prn.confirmed"] = ("potwierdzony w Torvedor", "confirmed in Torvedor"),
        ["prn.suggested"] = ("podpowiedź programu", "the program's suggestion"),
        ["prn.default"] = ("domyślna", "default"),
        ["prn.skipped"] = ("Pominięte ({0})", "Skipped ({0})"),
        ["prn.skipped.text"] = ("Wirtualne, faksy i duplikaty. Torvedor ich nie dostaje.", "Virtual printers, faxes and duplicates. Torvedor does not get them."),
        ["prn.state.online"] = ("Online", "Online"),
        ["prn.state.offline"] = ("Offline", "Offline"),
        ["prn.state.error"] = ("Błąd", "Error"),
        ["prn.skip.virtual"] = ("Wirtualna", "Virtual"),
        ["prn.skip.fax"] = ("Faks", "Fax"),
        ["prn.skip.duplicate"] = ("Duplikat „{0}”", "Duplicate of \"{0}\""),
        ["prn.used"] = ("Używana w Torvedor", "Used in Torvedor"),
        ["prn.unused"] = ("Nieużywana — włącz ją w panelu Torvedor (Ustawienia › Magazyn › Komputery)", "Not used — switch it on in Torvedor (Settings › Warehouse › Computers)"),
        ["prn.paper.unset"] = ("rozmiar nieustawiony", "size not set"),

        // Logs screen.
        ["log.errors_only"] = ("Tylko błędy", "Errors only"),
        ["log.today"] = ("Dzisiaj", "Today"),
        ["log.copy"] = ("Kopiuj dla wsparcia", "Copy for support"),
        ["log.copied"] = ("Skopiowano. Wklej to w wiadomości do wsparcia.", "Copied. Paste it into your message to support."),
        ["log.empty"] = ("Brak wpisów — wszystko w porządku.", "No entries — all is well."),
        ["log.what_to_do"] = ("Co zrobić: {0}", "What to do: {0}"),
        ["log.details"] = ("Szczegóły", "Details"),

        // Jobs screen.
        ["jobs.note"] = ("Ostatnie 200 wydruków z tego komputera. Pełna historia jest w Torvedor.", "The last 200 prints from this PC. The full history is in Torvedor."),
        ["jobs.empty"] = ("Tu pojawią się wydruki od uruchomienia programu.", "Prints since the program started show here."),
        ["jobs.col.time"] = ("Godzina", "Time"),
        ["jobs.col.document"] = ("Dokument", "Document"),
        ["jobs.col.printer"] = ("Drukarka", "Printer"),
        ["jobs.col.status"] = ("Status", "Status"),
        ["jobs.printed"] = ("Wydrukowano", "Printed"),
        ["jobs.failed"] = ("Błąd", "Failed"),
        ["jobs.skipped"] = ("Pominięto", "Skipped"),

        // About.
        ["about.version"] = ("Wersja {0} · drukowanie etykiet i dokumentów z Torvedor", "Version {0} · prints labels and documents from Torvedor"),
        ["about.technical"] = ("Informacje techniczne", "Technical information"),
        ["about.channel"] = ("Kanał", "Channel"),
        ["about.channel.stable"] = ("Stabilny", "Stable"),
        ["about.channel.pilot"] = ("Pilotażowy", "Pilot"),
        ["about.updates"] = ("Aktualizacje", "Updates"),
        ["about.updates.auto"] = ("Automatycznie, gdy nic nie drukuje", "Automatically, when nothing is printing"),
        ["about.updates.manual"] = ("Ręcznie, po kliknięciu", "Manually, after a click"),
        ["about.check"] = ("Sprawdź aktualizacje", "Check for updates"),
        ["about.checking"] = ("Sprawdzam…", "Checking…"),
        ["about.up_to_date"] = ("Masz najnowszą wersję.", "You have the newest version."),
        ["about.available"] = ("Nowa wersja {0}", "New version {0}"),
        ["about.download"] = ("Pobierz", "Download"),
        ["about.install_now"] = ("Aktualizuj teraz", "Update now"),
        ["about.install_queued"] = ("Aktualizacja zainstaluje się, gdy nic nie będzie drukowane.", "The update installs as soon as nothing is printing."),
        ["about.untrusted"] = ("Nowa wersja {0} nie ma poprawnego podpisu Torvedor — nie zostanie zainstalowana.", "New version {0} has no valid Torvedor signature — it will not be installed."),
        ["about.feed_unavailable"] = ("Ten serwer Torvedor nie podaje jeszcze aktualizacji.", "This Torvedor server does not offer updates yet."),
        ["about.not_checked"] = ("Jeszcze nie sprawdzono.", "Not checked yet."),
        ["about.check_failed"] = ("Nie udało się sprawdzić. Program spróbuje później.", "Could not check. The program tries again later."),
        ["about.language"] = ("Język", "Language"),
        ["about.language.value"] = ("Jak w Windows ({0})", "As in Windows ({0})"),
        ["about.server"] = ("Adres serwera", "Server address"),
        ["about.log_files"] = ("Pliki logów", "Log files"),

        // Tray.
        ["tray.open"] = ("Otwórz PelroNo", "Open PelroNo"),
        ["tray.refresh"] = ("Odśwież drukarki", "Refresh printers"),
        ["tray.logs"] = ("Pokaż logi", "Show logs"),
        ["tray.new_code"] = ("Nowy kod parowania", "New pairing code"),
        ["tray.exit"] = ("Zamknij ikonę (drukowanie działa dalej)", "Close the icon (printing goes on)"),

        // Balloons, shown once.
        ["tray.closed.title"] = ("Okno jest zamknięte, drukowanie działa dalej", "The window is closed, printing goes on"),
        ["tray.closed.text"] = ("Program działa w tle jako usługa Windows. Kliknij ikonę Torvedor w zasobniku.", "The program runs in the background as a Windows service. Click the Torvedor icon in the tray."),

        // Errors the window shows in place of data.
        ["err.service_unavailable"] = ("Usługa PelroNo nie odpowiada.", "The PelroNo service does not answer."),
        ["err.failed"] = ("Nie udało się. Szczegóły są w logach.", "It did not work. The details are in the logs."),
        ["err.unknown_printer"] = ("Tej drukarki nie ma już na komputerze. Kliknij „Odśwież teraz”.", "This printer is not on the PC any more. Click \"Refresh now\"."),
        ["err.not_paired"] = ("Komputer nie jest sparowany.", "The PC is not paired."),

        // common
        ["common.cancel"] = ("Anuluj", "Cancel"),
        ["common.click_to_skip"] = ("Kliknij, żeby pominąć", "Click to skip"),
    };
}
