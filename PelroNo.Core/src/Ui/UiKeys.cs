/*
 * Holds the string keys that UI code looks up in the text catalogue, one constant per label or
 * sentence. The class has no behaviour: each value is only an address, and its text lives in the
 * catalogue. Values are dotted paths whose first segment names the screen area (nav, status, time,
 * conn, prn, log, jobs, about, tray, err, common), so keys for one page share a prefix. Sub-lines
 * hang off their headline by an added segment, as status.revoked becomes status.revoked.detail.
 * Two constants with the same value would fetch the same text, so each value has to stay unique.
 */
namespace PelroNo.Core.Ui;

/// <summary>
/// The UI text catalogue keys. The complete UI text catalog (every sentence) is in
/// <see cref="UiText"/>; the tray menu and static labels lean on the same set.
/// </summary>
public static class UiKeys
{
    /// <summary>
    /// Keys are looked up in the UI text catalog, so renaming a value breaks its text.
    /// </summary>
    public const string AppName = "app.name";

    /// <summary>
    /// One key per navigation entry; NavJobs is the key that IAgentControl.GetJobs names for the
    /// recent-jobs list.
    /// </summary>
    public const string NavConnection = "nav.connection";
    public const string NavPrinters = "nav.printers";
    public const string NavLogs = "nav.logs";
    public const string NavJobs = "nav.jobs";
    public const string NavAbout = "nav.about";

    /// <summary>
    /// Most status entries come as a headline plus a ".detail" sub-line under the same prefix.
    /// StatusServerMissing and StatusServerInvalid are the keys that ConfigErrors names for its
    /// ServerMissing and ServerInvalid values.
    /// </summary>
    public const string StatusServiceDown = "status.service_down";
    public const string StatusServiceDownDetail = "status.service_down.detail";
    public const string StatusServerMissing = "status.server_missing";
    public const string StatusServerMissingDetail = "status.server_missing.detail";
    public const string StatusServerInvalid = "status.server_invalid";
    public const string StatusNotPaired = "status.not_paired";
    public const string StatusNotPairedDetail = "status.not_paired.detail";
    public const string StatusWaitingForCode = "status.waiting_code";
    public const string StatusRevoked = "status.revoked";
    public const string StatusRevokedDetail = "status.revoked.detail";
    public const string StatusNoConnection = "status.no_connection";
    public const string StatusNoConnectionDetail = "status.no_connection.detail";
    /// <summary>
    /// A second detail line for the no-connection headline; its value differs from
    /// StatusNoConnectionDetail only in the last segment, detail_never against detail.
    /// </summary>
    public const string StatusNoConnectionDetailNever = "status.no_connection.detail_never";
    public const string StatusAllOk = "status.all_ok";
    public const string StatusAllOkDetail = "status.all_ok.detail";
    /// <summary>
    /// One, few and many are plural forms chosen by the count of offline printers.
    /// </summary>
    public const string StatusPrintersOfflineOne = "status.printers_offline.one";
    public const string StatusPrintersOfflineFew = "status.printers_offline.few";
    public const string StatusPrintersOfflineMany = "status.printers_offline.many";
    /// <summary>
    /// Single-line status keys with no ".detail" partner.
    /// </summary>
    public const string StatusJobsUnavailable = "status.jobs_unavailable";
    public const string StatusUpdateAvailable = "status.update_available";
    public const string StatusTooltip = "status.tooltip";

    /// <summary>
    /// Relative-time labels for "last seen" style values.
    /// </summary>
    public const string TimeJustNow = "time.just_now";
    /// <summary>
    /// TimeDayOne and TimeDays split the singular day from the plural, as the offline-printer keys
    /// split their counts.
    /// </summary>
    public const string TimeMinutes = "time.minutes";
    public const string TimeHours = "time.hours";
    public const string TimeDayOne = "time.day_one";
    public const string TimeDays = "time.days";
    public const string TimeNever = "time.never";

    /// <summary>
    /// These constants are named Pairing but their values sit under the "conn." prefix, so a search
    /// by value finds them with the Conn keys rather than under a separate pairing segment.
    /// </summary>
    public const string PairingCodeLabel = "conn.code_label";
    public const string PairingValidFor = "conn.valid_for";
    public const string PairingOpenTorvedor = "conn.open_torvedor";
    public const string PairingCopyCode = "conn.copy_code";
    public const string PairingNewCode = "conn.new_code";
    public const string PairingOtherPcTitle = "conn.other_pc.title";
    public const string PairingOtherPcText = "conn.other_pc.text";
    public const string PairingCodeCopied = "conn.code_copied";
    public const string PairingTorvedorOpened = "conn.torvedor_opened";
    public const string PairingNoLink = "conn.no_link";
    public const string PairingTorvedorOpenedCopied = "conn.torvedor_opened_copied";
    /// <summary>
    /// Labels for the connection details block; ConnWorkstationsNone and its hint sit one segment
    /// below ConnWorkstations.
    /// </summary>
    public const string ConnDetails = "conn.details";
    public const string ConnCompany = "conn.company";
    public const string ConnDevice = "conn.device";
    public const string ConnDeviceHint = "conn.device.hint";
    public const string ConnWorkstations = "conn.workstations";
    public const string ConnWorkstationsNone = "conn.workstations.none";
    public const string ConnWorkstationsNoneHint = "conn.workstations.none.hint";
    /// <summary>
    /// One disconnect flow shares the conn.disconnect prefix: hint, button, confirmation dialog
    /// title and text, and the denied and done outcomes.
    /// </summary>
    public const string ConnDisconnect = "conn.disconnect";
    public const string ConnDisconnectHint = "conn.disconnect.hint";
    public const string ConnDisconnectButton = "conn.disconnect.button";
    public const string ConnDisconnectDialogTitle = "conn.disconnect.dialog.title";
    public const string ConnDisconnectDialogText = "conn.disconnect.dialog.text";
    public const string ConnDisconnectDenied = "conn.disconnect.denied";
    public const string ConnDisconnectDone = "conn.disconnect.done";
    /// <summary>
    /// Pairing and connection page labels.
    /// </summary>
    public const string ConnPaired = "conn.paired";

    /// <summary>
    /// Printer page keys: refresh, test-print progress and result, and the confirmed, suggested,
    /// default and skipped markers.
    /// </summary>
    public const string PrnRefresh = "prn.refresh";
    public const string PrnRefreshedAt = "prn.refreshed_at";
    public const string PrnEmpty = "prn.empty";
    public const string PrnTest = "prn.test";
    public const string PrnTesting = "prn.testing";
    public const string PrnTestOk = "prn.test_ok";
    public const string PrnTestFailed = "prn.test_failed";
    public const string PrnConfirmed = "prn.confirmed";
    public const string PrnSuggested = "prn.suggested";
    public const string PrnDefault = "prn.default";
    public const string PrnSkipped = "prn.skipped";
    public const string PrnSkippedText = "prn.skipped.text";
    /// <summary>
    /// One label per printer state, under prn.state.
    /// </summary>
    public const string PrnStateOnline = "prn.state.online";
    public const string PrnStateOffline = "prn.state.offline";
    public const string PrnStateError = "prn.state.error";
    /// <summary>
    /// One key per SkipReason value.
    /// </summary>
    public const string PrnSkipVirtual = "prn.skip.virtual";
    public const string PrnSkipFax = "prn.skip.fax";
    public const string PrnSkipDuplicate = "prn.skip.duplicate";
    /// <summary>
    /// PrnUsed and PrnUnused are a pair; PrnPaperUnset sits under its own prn.paper segment.
    /// </summary>
    public const string PrnUsed = "prn.used";
    public const string PrnUnused = "prn.unused";
    public const string PrnPaperUnset = "prn.paper.unset";

    /// <summary>log.errors_only — "<b>Only error records</b>": a checkbox under the record
    /// list.</summary>
    public const string LogErrorsOnly = "log.errors_only";

    /// <summary>
    /// Log tab keys besides the errors-only checkbox.
    /// </summary>
    public const string LogToday = "log.today";
    public const string LogCopy = "log.copy";
    public const string LogCopied = "log.copied";
    public const string LogEmpty = "log.empty";
    public const string LogWhatToDo = "log.what_to_do";
    public const string LogDetails = "log.details";

    /// <summary>jobs.note — the jobs tab's note under its heading.</summary>
    public const string JobsNote = "jobs.note";

    /// <summary>
    /// JobsEmpty is the empty-list text; the four Col keys head the jobs table's time, document,
    /// printer and status columns.
    /// </summary>
    public const string JobsEmpty = "jobs.empty";
    public const string JobsColTime = "jobs.col.time";
    public const string JobsColDocument = "jobs.col.document";
    public const string JobsColPrinter = "jobs.col.printer";
    public const string JobsColStatus = "jobs.col.status";
    /// <summary>
    /// One label per job outcome shown in the jobs list.
    /// </summary>
    public const string JobsPrinted = "jobs.printed";
    public const string JobsFailed = "jobs.failed";
    public const string JobsSkipped = "jobs.skipped";

    /// <summary>
    /// About page keys: version, technical details, then the channel and update-mode labels.
    /// </summary>
    public const string AboutVersion = "about.version";
    public const string AboutTechnical = "about.technical";
    public const string AboutChannel = "about.channel";
    /// <summary>
    /// One label per UpdateChannel value.
    /// </summary>
    public const string AboutChannelStable = "about.channel.stable";
    public const string AboutChannelPilot = "about.channel.pilot";
    public const string AboutUpdates = "about.updates";
    /// <summary>
    /// One label per UpdateMode value.
    /// </summary>
    public const string AboutUpdatesAuto = "about.updates.auto";
    public const string AboutUpdatesManual = "about.updates.manual";
    /// <summary>
    /// The check-result keys line up with the UpdateCheckState members: NotChecked to
    /// about.not_checked, UpToDate to about.up_to_date, UpdateAvailable to about.available,
    /// FeedUnavailable to about.feed_unavailable and Failed to about.check_failed. AboutCheck,
    /// AboutChecking, AboutDownload, AboutInstallNow and AboutInstallQueued label actions and
    /// progress rather than results.
    /// </summary>
    public const string AboutCheck = "about.check";
    public const string AboutChecking = "about.checking";
    public const string AboutUpToDate = "about.up_to_date";
    public const string AboutAvailable = "about.available";
    public const string AboutDownload = "about.download";
    public const string AboutInstallNow = "about.install_now";
    public const string AboutInstallQueued = "about.install_queued";
    /// <summary>
    /// Shown for UpdateCheckState.Untrusted.
    /// </summary>
    public const string AboutUntrusted = "about.untrusted";
    public const string AboutFeedUnavailable = "about.feed_unavailable";
    public const string AboutNotChecked = "about.not_checked";
    public const string AboutCheckFailed = "about.check_failed";
    /// <summary>
    /// Language, server and log-file labels for the About page; AboutLanguageValue is a sub-key of
    /// AboutLanguage.
    /// </summary>
    public const string AboutLanguage = "about.language";
    public const string AboutLanguageValue = "about.language.value";
    public const string AboutServer = "about.server";
    public const string AboutLogFiles = "about.log_files";

    /// <summary>
    /// Tray menu entries, then the title and text under the tray.closed prefix.
    /// </summary>
    public const string TrayOpen = "tray.open";
    public const string TrayRefresh = "tray.refresh";
    public const string TrayLogs = "tray.logs";
    public const string TrayNewCode = "tray.new_code";
    public const string TrayExit = "tray.exit";
    public const string TrayClosedTitle = "tray.closed.title";
    public const string TrayClosedText = "tray.closed.text";

    /// <summary>
    /// One key per IpcErrors code a UI can receive.
    /// </summary>
    public const string ErrServiceUnavailable = "err.service_unavailable";
    /// <summary>
    /// The part after "err." repeats the IpcErrors code, so a reply of "not_paired" maps to
    /// "err.not_paired" and "unknown_printer" to "err.unknown_printer".
    /// </summary>
    public const string ErrFailed = "err.failed";
    public const string ErrUnknownPrinter = "err.unknown_printer";
    public const string ErrNotPaired = "err.not_paired";

    /// <summary>
    /// Labels shared across pages rather than owned by one screen.
    /// </summary>
    public const string CommonCancel = "common.cancel";
    public const string CommonClickToSkip = "common.click_to_skip";
}
