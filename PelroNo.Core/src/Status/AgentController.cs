/*
 * Combines the device agent, pairing service, connection, API client, token store, event log and
 * optional update components into one status snapshot, and runs IPC control commands by name. The
 * constructor subscribes to the components' events and re-raises them as StatusChanged,
 * JobFinished and LogWritten, so clients watch only this controller. GetStatus checks the token
 * store on each call to decide whether the device counts as paired, and that choice decides which
 * source fills each field. ExecuteAsync dispatches on the command string, checks preconditions
 * such as printer existence or administrator rights, and reports failures as short reason codes.
 */
using System.Globalization;
using PelroNo.Core.Contract;
using PelroNo.Core.Agent;
using PelroNo.Core.Connection;
using PelroNo.Core.Discovery;
using PelroNo.Core.Ipc;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Updates;

namespace PelroNo.Core.Status;

/// <summary>
/// Concrete <see cref="IAgentControl"/>: builds the status snapshot and carries out the control
/// commands through the agent's own methods.
/// </summary>
public sealed class AgentController : IAgentControl
{
    private readonly DeviceAgent _agent;
    private readonly PairingService _pairing;
    private readonly DeviceConnection _connection;
    private readonly TorvedorApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly EventLog _log;
    private readonly TimeProvider _time;
    private readonly AgentInfo _info;
    /// <summary>
    /// The update checker and installer are optional; when either is absent, the update commands
    /// report "failed", and a missing checker also leaves the snapshot's Update field null.
    /// </summary>
    private readonly UpdateChecker? _updates;
    private readonly UpdateInstaller? _installer;

    public AgentController(
        DeviceAgent agent,
        PairingService pairing,
        DeviceConnection connection,
        TorvedorApiClient api,
        ITokenStore tokens,
        EventLog log,
        TimeProvider time,
        AgentInfo info,
        UpdateChecker? updates = null,
        UpdateInstaller? installer = null)
    {
        // Every required dependency is checked here, so a missing one fails at construction rather
        // than later inside an event handler.
        _agent = agent ?? throw new ArgumentNullException(nameof(agent));
        _pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _updates = updates;
        _installer = installer;

        // Re-raise the agent's own state changes on the controller surface.
        _agent.Changed += (_, _) => RaiseStatus();
        // Each finished job is converted through ToView when the event fires, so the queue name
        // comes from the printer scan held at that moment.
        _agent.JobFinished += (_, result) => JobFinished?.Invoke(this, ToView(result));
        _pairing.Changed += (_, _) => RaiseStatus();
        _connection.StateChanged += (_, _) => RaiseStatus();
        _connection.ReachabilityChanged += (_, _) => RaiseStatus();
        _log.Written += (_, e) => LogWritten?.Invoke(this, e);

        // The checker is only wired up when it exists; the agent's UpdateAvailable signal then
        // becomes a check request rather than an immediate check.
        if (_updates is not null)
        {
            _updates.Changed += (_, _) => RaiseStatus();
            _agent.UpdateAvailable += (_, _) => _updates.RequestCheck();
        }
    }

    public event EventHandler? StatusChanged;
    public event EventHandler<AgentLogEvent>? LogWritten;
    public event EventHandler<JobView>? JobFinished;

    /// <summary>
    /// With no config held, this falls back to Stable, and that is also the channel the
    /// check_updates command uses.
    /// </summary>
    public UpdateChannel CurrentChannel => _agent.Config?.UpdateChannel ?? UpdateChannel.Stable;

    /// <summary>
    /// Unlike GetStatus, which reports Auto with no config, this stays null so callers can tell "no
    /// config yet" from a chosen mode.
    /// </summary>
    public UpdateMode? CurrentUpdateMode => _agent.Config?.UpdateMode;

    public AgentStatus GetStatus()
    {
        // Paired means credentials can be loaded right now, not that the connection is up; the
        // store is read again on every call.
        var credentials = _tokens.Load();
        var paired = credentials is not null;
        // A config the agent still holds while no credentials exist is ignored, so every
        // config-derived field falls back to its default.
        var config = paired ? _agent.Config : null;
        // A pairing code is only offered while unpaired.
        var pairing = paired ? null : _pairing.CurrentCode;
        var scan = _agent.Printers.Current;

        // Unpaired, Connection is forced to Pairing, reachability comes from the pairing service,
        // JobsAvailable is true and RevokedInTorvedor is true only when the connection last ended
        // in Revoked.
        return new AgentStatus
        {
            AgentVersion = _info.AgentVersion,
            Server = _info.Server,
            MachineName = _info.MachineName,

            Paired = paired,
            Connection = paired ? _connection.State : ConnectionState.Pairing,
            ServerReachable = paired ? _connection.ServerReachable : _pairing.ServerReachable,
            JobsAvailable = !paired || _connection.JobsAvailable,
            LastContactAt = _api.LastContactAt,
            RevokedInTorvedor = !paired && _connection.State == ConnectionState.Revoked,

            PairingCode = pairing,
            PairingUrl = pairing is null ? null : PairingUrl(pairing.Code),

            // The config is authoritative once held; the credentials give the identity before the
            // first config arrives.
            DeviceId = paired
                ? config?.DeviceId?.ToString(CultureInfo.InvariantCulture) ?? credentials!.DeviceId
                : null,
            DeviceName = config?.DeviceName,
            CompanyName = paired ? (config?.CompanyName ?? credentials!.CompanyName) : null,
            Workstations = (config?.Workstations ?? [])
                .Select(static w => w.ToDisplayString())
                .ToArray(),
            UpdateChannel = config?.UpdateChannel ?? UpdateChannel.Stable,
            UpdateMode = config?.UpdateMode ?? UpdateMode.Auto,
            Update = _updates?.Status,

            Printers = PrinterViews(scan, config),
            Skipped = scan?.Skipped
                .Select(static s => new SkippedPrinterView(
                    s.Id, s.Info.Name, s.Info.PortName, s.Reason, s.DuplicateOf))
                .ToArray()
                ?? [],
            LastScanAt = _agent.LastScanAt,

            GeneratedAt = _time.GetUtcNow()
        };
    }

    /// <summary>One view per registered local printer, with whether Torvedor knows it.</summary>
    internal static IReadOnlyList<PrinterView> PrinterViews(
        PrinterScan? scan,
        DeviceConfig? config)
    {
        // No scan has run yet, so there are no printers to report.
        if (scan is null)
        {
            return [];
        }

        // Config printer ids are matched case-sensitively, and ToDictionary throws if the config
        // lists the same id twice.
        var used = (config?.Printers ?? [])
            .ToDictionary(static p => p.Id, StringComparer.Ordinal);

        return scan.Registered
            .Select(p =>
            {
                // A printer the config does not list leaves dto null, so it shows its suggested
                // language, unconfirmed, with no paper setting.
                used.TryGetValue(p.Id, out var dto);

                // UsedInTorvedor is three-valued: null while no config is held, so "unknown" is
                // not shown as "not used".
                return new PrinterView(
                    Id: p.Id,
                    Name: p.Info.Name,
                    Port: p.Info.PortName,
                    Driver: p.Info.DriverName,
                    Language: dto?.Language ?? p.SuggestedLanguage,
                    LanguageConfirmed: dto?.LanguageConfirmed ?? false,
                    SuggestedLanguage: p.SuggestedLanguage,
                    State: p.State,
                    IsDefault: p.Info.IsDefault,
                    UsedInTorvedor: config is null ? null : dto is not null,
                    Paper: dto?.Paper);
            })
            .ToArray();
    }

    public IReadOnlyList<AgentLogEvent> GetLogs() => _log.Recent;

    /// <summary>
    /// Each history entry is mapped through ToView on every call, so queue names follow the current
    /// scan.
    /// </summary>
    public IReadOnlyList<JobView> GetJobs()
        => _agent.JobHistory.Select(ToView).ToArray();

    public async Task<IpcCommandResult> ExecuteAsync(
        IpcFrame command,
        IpcCaller caller,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(caller);

        // Command names are matched exactly and case-sensitively.
        switch (command.Command)
        {
            case "new_code":
                _pairing.RequestNewCode();
                return IpcCommandResult.Success;

            case "refresh_printers":
                // Unpaired, the scan runs here and the status is raised at once; paired, the agent
                // is asked to rescan.
                if (_tokens.Load() is null)
                {
                    // The refresh is awaited, so the raised status already holds the new scan when
                    // the command returns.
                    await _agent.Printers.RefreshAsync(cancellationToken).ConfigureAwait(false);
                    RaiseStatus();
                }
                else
                {
                    // This only requests a rescan; Success is returned before the rescan has run.
                    _agent.RequestPrinterRefresh();
                }
                return IpcCommandResult.Success;

            case "test_print":
                // A blank id or an id missing from the current scan is rejected before any job is
                // started.
                if (string.IsNullOrWhiteSpace(command.PrinterId) ||
                    _agent.Printers.Find(command.PrinterId) is null)
                {
                    // Distinguishes "no such printer" from "tried and failed", which is reported
                    // as "failed".
                    return IpcCommandResult.Fail("unknown_printer");
                }

                var job = await _agent
                    .TestPrintAsync(command.PrinterId, cancellationToken)
                    .ConfigureAwait(false);
                // A null job counts as failure, the same as any outcome other than Printed.
                return job is not null && job.Outcome == JobOutcome.Printed
                    ? IpcCommandResult.Success
                    : IpcCommandResult.Fail("failed");

            case "unpair":
                // Only this command needs an administrator caller.
                if (!caller.IsAdministrator)
                {
                    // The check is here so the rule does not live only in the transport.
                    return IpcCommandResult.Fail("admin_required");
                }
                // A false result from the local unpair is reported as not_paired.
                return _agent.UnpairLocally()
                    ? IpcCommandResult.Success
                    : IpcCommandResult.Fail("not_paired");

            case "check_updates":
                if (_updates is null)
                {
                    return IpcCommandResult.Fail("failed");
                }
                // The check uses the configured channel, or Stable when no config is held.
                await _updates.CheckNowAsync(CurrentChannel, cancellationToken).ConfigureAwait(false);
                return IpcCommandResult.Success;

            case "install_update":
                // The installer is only asked when both components exist; it gets the checker's
                // current status, and a refusal becomes "failed".
                return _updates is not null
                    && _installer is not null
                    && _installer.RequestInstall(_updates.Status)
                    ? IpcCommandResult.Success
                    : IpcCommandResult.Fail("failed");

            default:
                // Any other name, including a null one, falls through to here.
                return IpcCommandResult.Fail("unknown_command");
        }
    }

    /// <summary>
    /// For example, Server "srv", template "{server}p/{code}" and code "A B" give "srv/p/A%20B",
    /// because a slash is appended and the code is percent-escaped.
    /// </summary>
    private string? PairingUrl(string code)
    {
        // Without both a template and a server, the status carries a pairing code but no URL.
        if (string.IsNullOrWhiteSpace(_info.PairingUrlTemplate) ||
            string.IsNullOrWhiteSpace(_info.Server))
        {
            return null;
        }

        // The server address may come without a trailing slash; normalise it, then let the
        // template decide where `{server}` and `{code}` go.
        var server = _info.Server.EndsWith('/') ? _info.Server : _info.Server + "/";

        return _info.PairingUrlTemplate
            .Replace("{server}", server, StringComparison.Ordinal)
            .Replace("{code}", Uri.EscapeDataString(code), StringComparison.Ordinal);
    }

    private JobView ToView(JobResult result)
    {
        // The queue name comes from the printer as currently scanned, falling back to the
        // "printer" parameter the job carried.
        string? queue = _agent.Printers.Find(result.PrinterId)?.QueueName;
        // The job's own "printer" parameter is used only when the current scan has no such printer
        // or that printer has no queue name.
        queue ??= result.Parameters.TryGetValue("printer", out var p) ? p : null;

        return new JobView(result.JobId, result.DocumentName, result.PrinterId, queue,
            result.Outcome, result.ErrorCode, result.Parameters, result.ReceivedAt, result.SpooledAt);
    }

    /// <summary>
    /// Called from the agent, pairing, connection and update-checker events, and after an unpaired
    /// printer refresh.
    /// </summary>
    private void RaiseStatus()
    {
        // An observer throwing must not reach back into whichever thread fired the event.
        try
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}
