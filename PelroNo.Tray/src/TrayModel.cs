/*
 * Keeps the tray's view state. It turns status, log, job and connection events from the IPC client
 * into bindable collections and properties. Each client event is queued to the dispatcher with
 * BeginInvoke, so Apply, AddLog and job inserts run on the UI thread in arrival order. A
 * one-second timer recomputes the status summary, so countdowns and time-dependent text advance
 * without new status. Commands go out through RunAsync, which returns null on success or localized
 * error text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using PelroNo.Core.Discovery;
using PelroNo.Core.Ipc;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Status;
using PelroNo.Core.Ui;
using PelroNo.Core.Updates;

namespace PelroNo.Tray;

/// <summary>
/// A tray állapota. Nincs benne üzleti szabály: az IPC-ből jövő lekérdezéseket olvassa
/// ki és a rájuk eső logikát a core adja (<see cref="StatusSummary"/>, <see cref="SupportReport"/>,
/// <see cref="LogFilter"/>), hogy mindezt tesztelni is lehessen.
/// </summary>
public sealed class TrayModel : Bindable
{
    /// <summary>
    /// A null code or any unlisted one, such as "timeout", falls back to the generic failed text.
    /// admin_required uses the disconnect-denied text.
    /// </summary>
    public static string ErrorText(string? error) => error switch
    {
        "service_unavailable" => T.Get("err.service_unavailable"),
        "admin_required" => T.Get("conn.disconnect.denied"),
        "unknown_printer" => T.Get("err.unknown_printer"),
        "not_paired" => T.Get("err.not_paired"),
        _ => T.Get("err.failed"),
    };

    private readonly IpcClient _client;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Raw log buffer, newest first and capped at 500 by AddLog; Logs is the filtered, formatted
    /// view rebuilt from it.
    /// </summary>
    private readonly List<AgentLogEvent> _logs = [];

    /// <summary>
    /// Printers and Skipped are cleared and refilled on every Apply.
    /// </summary>
    public ObservableCollection<PrinterRow> Printers { get; } = [];
    public ObservableCollection<SkippedRow> Skipped { get; } = [];
    public ObservableCollection<LogRow> Logs { get; } = [];

    /// <summary>A nyomtatási események, a legfrissebb elöl.</summary>
    public ObservableCollection<JobRow> Jobs { get; } = [];

    /// <summary>
    /// Null while disconnected or before the first status.
    /// </summary>
    private AgentStatus? _status;
    private StatusSummary _summary;
    private bool _errorsOnly;
    private bool _todayOnly;
    /// <summary>
    /// Kept across disconnects so that a reconnect with an already-paired status does not raise
    /// Paired again.
    /// </summary>
    private bool _wasPaired;

    public TrayModel(IpcClient client, Dispatcher dispatcher)
    {
        _client = client;
        _dispatcher = dispatcher;
        // Starting from the null-status summary means Summary and the tray icon have a valid color
        // before any status arrives.
        _summary = StatusSummary.From(null, DateTimeOffset.Now, Culture);

        client.StatusReceived += (_, status) => _dispatcher.BeginInvoke(() => Apply(status));
        client.ConnectionChanged += (_, up) => _dispatcher.BeginInvoke(() => OnConnection(up));
        client.LogReceived += (_, e) => _dispatcher.BeginInvoke(() => AddLog(e));
        // Inserting at index 0 keeps the newest job first.
        client.JobReceived += (_, j) => _dispatcher.BeginInvoke(() => Jobs.Insert(0, ToRow(j)));

        // Másodpercenként frissíti a kód visszaszámlálását és az időfüggő állapotot.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick(), dispatcher);
        _clock.Start();
    }

    /// <summary>Akkor jelez, ha az állapot színe megváltozott.</summary>
    public event EventHandler<TrayColor>? ColorChanged;

    /// <summary>Ezzel jelez, hogy az eszköz párosítva lett.</summary>
    public event EventHandler? Paired;

    public IpcClient Client => _client;

    /// <summary>Az aktív felület nyelve, közös a szöveg- és számformázási szabály.</summary>
    public static CultureInfo Culture => CultureInfo.CurrentUICulture;

    public AgentStatus? Status => _status;
    public StatusSummary Summary => _summary;

    public string Headline => _summary.Headline;
    public string Detail => _summary.Detail;
    public string Notice => _summary.Notice ?? string.Empty;
    public bool HasNotice => !string.IsNullOrEmpty(_summary.Notice);
    /// <summary>
    /// A red summary shows as Warning instead of Error while a pairing code is displayed.
    /// </summary>
    public Wpf.Ui.Controls.InfoBarSeverity Severity => _summary.Color switch
    {
        TrayColor.Green => Wpf.Ui.Controls.InfoBarSeverity.Success,
        TrayColor.Yellow => Wpf.Ui.Controls.InfoBarSeverity.Warning,
        _ => ShowCode ? Wpf.Ui.Controls.InfoBarSeverity.Warning : Wpf.Ui.Controls.InfoBarSeverity.Error,
    };

    /// <summary>
    /// False both when unpaired and when there is no status.
    /// </summary>
    public bool IsPaired => _status?.Paired == true;

    /// <summary>Csak párosítatlan állapotban, amíg van kiadott kód.</summary>
    public bool ShowCode => _status is { Paired: false, PairingCode: not null };

    public string CodeDisplay => _status?.PairingCode?.Display ?? string.Empty;
    public string Code => _status?.PairingCode?.Code ?? string.Empty;

    public string ValidFor
    {
        get
        {
            var code = _status?.PairingCode;
            if (code is null)
            {
                return string.Empty;
            }

            var remaining = code.RemainingAt(DateTimeOffset.Now);
            // 9 min 5 s left formats as "9:05"; the int cast truncates the minutes.
            return T.Format("conn.valid_for", $"{(int)remaining.TotalMinutes}:{remaining.Seconds:D2}");
        }
    }

    /// <summary>A kód hátralévő idejének aránya százalékban, tízperces érvényességből számolva.</summary>
    public double CodeProgress
    {
        get
        {
            var code = _status?.PairingCode;
            if (code is null)
            {
                return 0;
            }

            var remaining = code.RemainingAt(DateTimeOffset.Now);
            // Uses a fixed 600-second validity: 300 s left gives 50. Above 600 s it clamps to 100,
            // and below zero to 0.
            return Math.Clamp(remaining.TotalSeconds / 600 * 100, 0, 100);
        }
    }

    /// <summary>A párosítási link; ha nincs, a szerver címe.</summary>
    public string? PairingUrl => _status?.PairingUrl ?? _status?.Server;

    /// <summary>Komplett linknél nincs kézi kód megjelenítés.</summary>
    public bool PairingUrlFillsCode => _status?.PairingUrl is not null;

    /// <summary>
    /// Null, empty or whitespace shows as a dash.
    /// </summary>
    public string CompanyName => Dash(_status?.CompanyName);

    // A szerver által hozzárendelt név elsőbbséget élvez, mert így egyezik a webes oldalon
    // szereplőkkel. A gépnév csak addig lesz a felirat, amíg nincs hozzárendelve — különben az
    // ügyfélnél a nyomtatók mellett más nevű eszköz állna, hiába ugyanaz az eszköz.
    public string DeviceName => Dash(_status?.DeviceName ?? _status?.MachineName);

    /// <summary>Ki milyen néven csatlakozott.</summary>
    public string Workstations
    {
        get
        {
            var workstations = _status?.Workstations;
            // The Count > 0 pattern also rejects null, so a missing or empty list gives the
            // localized "none" text. Otherwise the names are comma-separated.
            return workstations is not { Count: > 0 } ? T.Get("conn.workstations.none") : string.Join(", ", workstations);
        }
    }

    /// <summary>Üres helyett egyből elmondja az okot.</summary>
    public string WorkstationsHint
    {
        get
        {
            var workstations = _status?.Workstations;
            // Filled only when the list is missing or empty, so the hint and the names never show
            // together.
            return workstations is not { Count: > 0 } ? T.Get("conn.workstations.none.hint") : string.Empty;
        }
    }

    // Élő állapotból jön, mert ez a futó szolgáltatás verziója.
    public string Version => _status?.AgentVersion ?? typeof(TrayModel).Assembly.GetName().Version?.ToString(3) ?? "?";
    public string Server => Dash(_status?.Server);

    /// <summary>Nyers szervercím.</summary>
    public string? ServerAddress => _status?.Server;

    public string SkippedHeader => T.Format("prn.skipped", Skipped.Count);
    public bool HasSkipped => Skipped.Count > 0;

    /// <summary>
    /// Needs a status, so a disconnected service does not read as "no printers".
    /// </summary>
    public bool NoPrinters => _status is not null && Printers.Count == 0;

    /// <summary>
    /// The last scan time is shown in local time as hours and minutes, e.g. 14:05; no scan gives an
    /// empty string.
    /// </summary>
    public string RefreshedAt => _status?.LastScanAt is { } at
        ? T.Format("prn.refreshed_at", at.ToLocalTime().ToString("HH:mm", Culture))
        : string.Empty;

    // ---------------- naplók ----------------

    public bool NoLogs => Logs.Count == 0;

    public bool ErrorsOnly
    {
        get => _errorsOnly;
        set
        {
            // Refilter runs only when Set reports a change, so assigning the same value does not
            // rebuild Logs.
            if (Set(ref _errorsOnly, value))
            {
                Refilter();
            }
        }
    }

    public bool TodayOnly
    {
        get => _todayOnly;
        set
        {
            if (Set(ref _todayOnly, value))
            {
                Refilter();
            }
        }
    }

    // ---------------- névjegy ----------------

    public string VersionLine => T.Format("about.version", Version);

    /// <summary>
    /// Available and untrusted states need a LatestVersion, and a failed state needs
    /// LastCheckFailed. Any case missing its data, and any other state, reads as not checked.
    /// </summary>
    public string UpdateText => _status?.Update is not { } update ? T.Get("about.not_checked")
        : update.State switch
        {
            UpdateCheckState.UpdateAvailable when update.LatestVersion is { } latest => T.Format("about.available", latest),
            UpdateCheckState.Failed when update.LastCheckFailed => T.Get("about.check_failed"),
            UpdateCheckState.UpToDate => T.Get("about.up_to_date"),
            UpdateCheckState.FeedUnavailable => T.Get("about.feed_unavailable"),
            UpdateCheckState.Untrusted when update.LatestVersion is { } latest => T.Format("about.untrusted", latest),
            _ => T.Get("about.not_checked"),
        };

    /// <summary>Csak elérhető frissítésnél, letöltési linkkel vagy aláírással.</summary>
    public bool CanDownloadUpdate => _status?.Update is { State: UpdateCheckState.UpdateAvailable, DownloadUrl: not null };
    /// <summary>
    /// Installing needs a signature and downloading needs a URL; both also need the UpdateAvailable
    /// state.
    /// </summary>
    public bool CanInstallUpdate => _status?.Update is { State: UpdateCheckState.UpdateAvailable, Signature: not null };
    public string? UpdateUrl => _status?.Update?.DownloadUrl;

    /// <summary>A már beállított felület nyelvét mutatja, nem új beállítás.</summary>
    public string LanguageText => T.Format("about.language.value", Culture.NativeName);

    // ---------------- műveletek ----------------

    /// <summary>A korábbi naplókat és nyomtatásokat kéri le a szolgáltatástól.</summary>
    public async Task LoadHistoryAsync()
    {
        // A null Logs keeps the current buffer; otherwise the buffer is replaced wholesale and the
        // view is rebuilt.
        var logs = (await _client.SendAsync("get_logs").ConfigureAwait(true)).Logs;
        if (logs is not null)
        {
            _logs.Clear();
            _logs.AddRange(logs);
            Refilter();
        }

        // History replaces Jobs in the order the service returns it, and live jobs then insert on
        // top.
        var jobs = (await _client.SendAsync("get_jobs").ConfigureAwait(true)).Jobs;
        if (jobs is not null)
        {
            Jobs.Clear();
            foreach (var job in jobs)
            {
                Jobs.Add(ToRow(job));
            }
        }
    }

    /// <summary>A hiba felhasználói szövege; null = siker.</summary>
    public async Task<string?> RunAsync(string command, string? printerId = null)
    {
        // Ok must be exactly true; a null Ok counts as failure.
        var response = await _client.SendAsync(command, printerId).ConfigureAwait(true);
        return response.Ok == true ? null : ErrorText(response.Error);
    }

    /// <summary>Üres érték helyett gondolatjel.</summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Without a status, the service-down text stands in for the report.
    /// </summary>
    public string SupportText() => _status is null ? T.Get("status.service_down")
        : SupportReport.Build(_status, _logs, DateTimeOffset.Now, Culture);

    // ---------------- belso ----------------

    private void OnConnection(bool up)
    {
        // The reload is not awaited. Fresh status arrives separately through StatusReceived.
        if (up)
        {
            // Újrakapcsolódáskor az előzményeket újra lekérjük.
            _ = LoadHistoryAsync();
        }
        else
        {
            // A disconnect applies a null status, which clears printers and resets the summary but
            // keeps _wasPaired.
            Apply(null);
        }
    }

    private void Apply(AgentStatus? status)
    {
        _status = status;
        // The color is captured before recomputing, so ColorChanged fires only on an actual
        // change.
        var before = _summary.Color;
        _summary = StatusSummary.From(status, DateTimeOffset.Now, Culture);

        Printers.Clear();
        Skipped.Clear();
        foreach (var p in status?.Printers ?? Array.Empty<PrinterView>())
        {
            // Details read as the language name in upper case, the trust label, the port, and a
            // default mark when IsDefault is set.
            var format = p.Language.ToString().ToUpperInvariant();
            var trust = T.Get(p.LanguageConfirmed ? "prn.confirmed" : "prn.suggested");
            var defaultMark = p.IsDefault ? $" · {T.Get("prn.default")}" : string.Empty;

            // Used treats an unknown (null) flag as false, while Unused is true only for an
            // explicit false. Unknown therefore sets neither.
            Printers.Add(new PrinterRow
            {
                Id = p.Id,
                Name = p.Name,
                StateText = UiText.PrinterState(p.State, Culture),
                Severity = p.State switch
                {
                    PrinterState.Online => Wpf.Ui.Controls.InfoBadgeSeverity.Success,
                    PrinterState.Error => Wpf.Ui.Controls.InfoBadgeSeverity.Critical,
                    _ => Wpf.Ui.Controls.InfoBadgeSeverity.Caution,
                },
                Details = $"{format} ({trust}) · {p.Port}{defaultMark}",
                Used = p.UsedInTorvedor ?? false,
                Unused = p.UsedInTorvedor == false,
                TorvedorFormat = UiText.TorvedorFormat(p.Language, p.Paper, Culture),
            });
        }

        foreach (var skipped in status?.Skipped ?? Array.Empty<SkippedPrinterView>())
        {
            // The second text joins the skip reason, including any duplicate target, with the
            // port.
            Skipped.Add(new SkippedRow(skipped.Name, $"{UiText.SkipReason(skipped.Reason, skipped.DuplicateOf, Culture)} · {skipped.Port}"));
        }

        RaiseAll();
        if (before != _summary.Color)
        {
            ColorChanged?.Invoke(this, _summary.Color);
        }

        var pairedNow = status?.Paired ?? false;
        // Fires only on a transition into paired with a real status.
        if (pairedNow && !_wasPaired && status is not null)
        {
            Paired?.Invoke(this, EventArgs.Empty);
        }

        // Trace: a paired status gives true, and a disconnect (null) keeps true, so a reconnect
        // raises nothing. An explicit unpaired status resets it to false, so a later pairing fires
        // Paired again.
        _wasPaired = pairedNow || (status is null && _wasPaired);
    }

    private void Tick()
    {
        var before = _summary.Color;
        _summary = StatusSummary.From(_status, DateTimeOffset.Now, Culture);
        // Only the time-dependent properties are raised; the collections are left untouched.
        Raise(nameof(ValidFor), nameof(CodeProgress), nameof(Detail), nameof(Headline), nameof(Notice), nameof(Severity));
        if (before != _summary.Color)
        {
            ColorChanged?.Invoke(this, _summary.Color);
        }
    }

    /// <summary>Csak a megadott tulajdonságokról jelez változást.</summary>
    private void Raise(params string[] names)
    {
        foreach (var name in names)
        {
            NotifyChanged(name);
        }
    }

    private void AddLog(AgentLogEvent entry)
    {
        _logs.Insert(0, entry);
        // When the 501st entry arrives, the oldest, which is last, is dropped.
        if (_logs.Count > 500)
        {
            _logs.RemoveAt(_logs.Count - 1);
        }

        Refilter();
    }

    private void Refilter()
    {
        // Logs is rebuilt from scratch on every new entry or filter change.
        Logs.Clear();
        foreach (var entry in LogFilter.Apply(_logs, _errorsOnly, _todayOnly, DateTimeOffset.Now, TimeZoneInfo.Local))
        {
            // Known codes are formatted in the current culture; otherwise the service's own
            // message and what-to-do text are used.
            var formatted = LogCatalogue.Entries.ContainsKey(entry.Code)
                ? LogCatalogue.Format(entry.Code, Culture, entry.Parameters)
                : null;
            Logs.Add(new LogRow
            {
                Time = entry.Timestamp.ToLocalTime().ToString("dd.MM HH:mm:ss", Culture),
                Message = formatted?.Message ?? entry.Message,
                WhatToDo = T.Format("log.what_to_do", formatted?.WhatToDo ?? entry.WhatToDo),
                Severity = entry.Level switch
                {
                    EventLevel.Error => Wpf.Ui.Controls.InfoBadgeSeverity.Critical,
                    EventLevel.Warning => Wpf.Ui.Controls.InfoBadgeSeverity.Caution,
                    _ => Wpf.Ui.Controls.InfoBadgeSeverity.Informational,
                },
                Event = entry,
            });
        }

        // NoLogs depends on Logs.Count, so it is raised by hand after each rebuild.
        NotifyChanged(nameof(NoLogs));
    }

    /// <summary>
    /// The printer name falls back to the id, and the error column is empty when JobText gives no
    /// error.
    /// </summary>
    private static JobRow ToRow(JobView job) => new(
        job.ReceivedAt.ToLocalTime().ToString("HH:mm:ss", Culture),
        job.DocumentName,
        job.PrinterName ?? job.PrinterId,
        UiText.JobOutcome(job.Outcome, Culture),
        JobText.Error(job, Culture) ?? string.Empty,
        job.Outcome switch
        {
            JobOutcome.Printed => Wpf.Ui.Controls.InfoBadgeSeverity.Success,
            JobOutcome.Failed => Wpf.Ui.Controls.InfoBadgeSeverity.Critical,
            _ => Wpf.Ui.Controls.InfoBadgeSeverity.Caution,
        });
}
