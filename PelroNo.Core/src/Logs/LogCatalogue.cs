/*
 * Maps each log code to its level and its Polish and English sentences, and turns a code into the
 * sentences shown to the user. EventLog calls Format to get the texts, then reads Entries for the
 * level. Format picks one language from the culture and runs both sentences through Fill, which
 * puts the job's printer, format and language values into the placeholders. A code with no entry
 * throws before any event is built, so every code written to the log needs an entry here.
 */
using System.Globalization;

namespace PelroNo.Core.Logs;

/// <summary>One code of the catalogue: its level and its texts in both languages.</summary>
public sealed record LogCatalogueEntry(EventLevel Level, string MessagePl, string MessageEn, string WhatToDoPl, string WhatToDoEn);

/// <summary>A catalogue entry's texts in one language, parameters filled in.</summary>
public sealed record LogText(string Message, string WhatToDo);

/// <summary>
/// The sentences of every <see cref="LogCodes"/> code. <c>{printer}</c>, <c>{format}</c> and
/// <c>{language}</c> are filled from the entry's <see cref="LogParameters"/>. Polish texts go to
/// Polish cultures, English texts to all others.
/// </summary>
public static class LogCatalogue
{
    /// <summary>
    /// Lookup is ordinal, so a code matches only with the exact same characters and case. The
    /// Polish and English sentences of one entry should use the same placeholders, because both are
    /// filled from the same parameters.
    /// </summary>
    public static IReadOnlyDictionary<string, LogCatalogueEntry> Entries { get; } = new Dictionary<string, LogCatalogueEntry>(StringComparer.Ordinal)
    {
        [LogCodes.Net001] = new(EventLevel.Error,
            "Brak połączenia z serwerem Torvedor.", "No connection to the Torvedor server.",
            "Sprawdź połączenie z internetem. Agent łączy się ponownie sam.", "Check the internet connection. The agent reconnects by itself."),
        [LogCodes.Net002] = new(EventLevel.Error,
            "Proxy lub zapora blokuje połączenie na żywo z Torvedor.", "A proxy or firewall is blocking the live connection to Torvedor.",
            "Poproś administratora sieci o zezwolenie na połączenia WebSocket do serwera Torvedor.", "Ask the network administrator to allow WebSocket connections to the Torvedor server."),
        [LogCodes.Net003] = new(EventLevel.Warning,
            "Połączenie z serwerem Torvedor jest niestabilne.", "The connection to the Torvedor server is unstable.",
            "Jeśli to się powtarza, sprawdź sieć tego komputera.", "If this keeps happening, check this PC's network."),
        [LogCodes.Auth001] = new(EventLevel.Warning,
            "Kod połączenia wygasł. Pokazano nowy kod.", "The connection code expired. A new code is shown.",
            "Wpisz w Torvedor nowy kod z okna agenta.", "Enter the new code from the agent window in Torvedor."),
        [LogCodes.Auth002] = new(EventLevel.Error,
            "Ten komputer został odłączony od Torvedor.", "This PC has been disconnected from Torvedor.",
            "Sparuj komputer ponownie nowym kodem.", "Pair the PC again with a new code."),
        [LogCodes.Pair001] = new(EventLevel.Info,
            "Komputer połączony z Torvedor.", "The PC is connected to Torvedor.",
            "Nic nie trzeba robić.", "Nothing to do."),
        [LogCodes.Prn001] = new(EventLevel.Error,
            "Drukarka {printer} odmówiła zadania: brak dostępu lub błąd sterownika.", "Printer {printer} refused the job: access denied or a driver error.",
            "Sprawdź uprawnienia i sterownik drukarki {printer} w Windows.", "Check the permissions and the driver of printer {printer} in Windows."),
        [LogCodes.Prn002] = new(EventLevel.Warning,
            "Drukarka {printer} nie przyjęła dokumentu {format}.", "Printer {printer} did not take the {format} document.",
            "Sprawdź, czy drukarka {printer} obsługuje język {language}.", "Check that printer {printer} speaks {language}."),
        [LogCodes.Prn003] = new(EventLevel.Error,
            "Zadanie na drukarce {printer} nie udało się 3 razy i zostało anulowane.", "The job on printer {printer} failed 3 times and was cancelled.",
            "Sprawdź drukarkę {printer} i wyślij wydruk ponownie.", "Check printer {printer} and send the print again."),
        [LogCodes.Prn004] = new(EventLevel.Error,
            "Nie udało się przygotować dokumentu {format} do druku.", "The {format} document could not be prepared for printing.",
            "Wyślij dokument ponownie. Jeśli błąd się powtarza, zgłoś go do wsparcia.", "Send the document again. If the error repeats, report it to support."),
        [LogCodes.Prn005] = new(EventLevel.Error,
            "Drukarka {printer} jest wyłączona lub niedostępna.", "Printer {printer} is offline.",
            "Włącz drukarkę {printer} i sprawdź jej kabel lub sieć.", "Switch printer {printer} on and check its cable or network."),
        [LogCodes.Prn006] = new(EventLevel.Error,
            "Na tym komputerze nie ma żadnej drukarki. Zadanie nie zostało przyjęte.", "There is no printer on this PC. The job was not taken.",
            "Zainstaluj drukarkę w Windows.", "Install a printer in Windows."),
        [LogCodes.Prn007] = new(EventLevel.Error,
            "Nie ma drukarki {printer} dla tego zadania.", "There is no printer {printer} for this job.",
            "Sprawdź w Torvedor, którą drukarkę ma to stanowisko.", "Check in Torvedor which printer this workstation uses."),
        [LogCodes.Prn008] = new(EventLevel.Error,
            "Nieznany błąd drukowania na drukarce {printer}.", "Unknown printing error on printer {printer}.",
            "Wyślij wydruk ponownie. Jeśli błąd się powtarza, skopiuj raport dla wsparcia.", "Send the print again. If the error repeats, copy the report for support."),
        [LogCodes.Log001] = new(EventLevel.Warning,
            "Dziennik zdarzeń nie jest wysyłany do Torvedor.", "The event log is not being sent to Torvedor.",
            "Nic nie trzeba robić; wpisy zostają na tym komputerze.", "Nothing to do; the records stay on this PC."),
        [LogCodes.Upd001] = new(EventLevel.Error,
            "Aktualizacja agenta nie powiodła się.", "The agent update failed.",
            "Agent spróbuje ponownie później. Możesz też zainstalować wersję ręcznie.", "The agent tries again later. You can also install the version by hand."),
        [LogCodes.Upd002] = new(EventLevel.Error,
            "Instalator aktualizacji nie jest zaufany i nie został uruchomiony.", "The update installer is not trusted and was not started.",
            "Zgłoś to do wsparcia.", "Report this to support."),
    };

    /// <summary>Whether <paramref name="culture"/> gets the Polish texts.</summary>
    public static bool IsPolish(CultureInfo culture)
    {
        // Only the language part of the culture counts, so every Polish culture is treated alike.
        ArgumentNullException.ThrowIfNull(culture);
        // For example, pl-PL gives "pl" and gets Polish, while en-US gives "en" and gets English.
        // The invariant culture's two-letter name is "iv", so it gets English too.
        return culture.TwoLetterISOLanguageName == "pl";
    }

    /// <summary>The code's texts in <paramref name="culture"/>'s language; an unknown code throws
    /// <see cref="KeyNotFoundException"/>. A placeholder without a parameter reads as "?".</summary>
    public static LogText Format(string code, CultureInfo culture, IReadOnlyDictionary<string, string>? parameters)
    {
        // Checking with TryGetValue lets the exception name the missing code, so a caller such as
        // EventLog.Write fails with a readable message.
        if (!Entries.TryGetValue(code, out var entry))
            throw new KeyNotFoundException($"Unknown log code '{code}'.");
        // The message and the what-to-do text always come from the same language, so one event
        // never mixes Polish and English.
        bool pl = IsPolish(culture);
        // Both sentences are filled from the same parameter dictionary, so a printer named in the
        // message is also the printer named in the advice.
        return new LogText(Fill(pl ? entry.MessagePl : entry.MessageEn, parameters), Fill(pl ? entry.WhatToDoPl : entry.WhatToDoEn, parameters));
    }

    /// <summary>
    /// Replaces placeholders by plain text substitution; this is not a format string, so other
    /// braces in a sentence stay as they are.
    /// </summary>
    private static string Fill(string text, IReadOnlyDictionary<string, string>? parameters)
    {
        // Only these three keys are filled. Any other key in the dictionary is ignored here,
        // though it still travels with the event's Parameters.
        foreach (var key in new[] { LogParameters.Printer, LogParameters.Format, LogParameters.Language })
        {
            // A missing key or a null dictionary gives "?", but a key that is present with an
            // empty value gives an empty string. JobPipeline sends an empty language when it found
            // no printer. For example, "Printer {printer} is offline." with the printer key set to
            // "Q1" reads "Printer Q1 is offline."; without that key it reads "Printer ? is
            // offline."
            string value = parameters is not null && parameters.TryGetValue(key, out var v) ? v : "?";
            // The placeholder is built from the key's own value, so the catalogue's sentences must
            // spell it exactly that way. Every occurrence of it in the sentence is replaced.
            text = text.Replace("{" + key + "}", value, StringComparison.Ordinal);
        }

        return text;
    }
}
