using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Discovery;
using PelroNo.Core.Jobs;

namespace PelroNo.Core.Agent;

/// <summary>
/// The current printer list of the PC: scans the source and keeps the result, so the job
/// executor, the hello message and the status page all see the same picture.
/// </summary>
public sealed class PrinterMonitor : IPrinterDirectory, IDeviceStatusProvider
{
    /// <summary>
    /// Read-only; the monitor never changes the printer list, it only reads it.
    /// </summary>
    private readonly IPrinterSource _source;
    private readonly PrinterScanner _scanner;
    /// <summary>
    /// Guards _current and _config. Readers copy the references out under the lock and work on the
    /// copies outside it.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Null until the first RefreshAsync completes.
    /// </summary>
    private PrinterScan? _current;
    private DeviceConfig _config = new();

    public PrinterMonitor(IPrinterSource source, PrinterScanner scanner)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(scanner);
        _source = source;
        _scanner = scanner;
    }

    /// <summary>The printer source the scans read from.</summary>
    public IPrinterSource Source => _source;

    public PrinterScan? Current
    {
        get
        {
            // Returns the stored scan itself. Refreshes replace it whole rather than editing it in
            // place.
            using (_gate.EnterScope()) return _current;
        }
    }

    /// <summary><see cref="IDeviceStatusProvider"/>: deterministic hash of the list the PC has now.</summary>
    public string PrintersHash => Current?.ListHash ?? string.Empty;

    /// <summary>
    /// <see cref="IDeviceStatusProvider"/>: the state of each registered printer in the last scan.
    /// </summary>
    public IReadOnlyList<PrinterStatusDto> PrinterStatuses
    {
        get
        {
            var snapshot = Current;
            // Before the first scan the server gets an empty status list, never null.
            if (snapshot is null) return [];

            return [.. snapshot.Registered.Select(printer =>
                new PrinterStatusDto(printer.Id, printer.State))];
        }
    }

    /// <summary>
    /// Stores the configuration the scans use from now on. Called by the service's config sync.
    /// </summary>
    public void ApplyConfig(DeviceConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        using (_gate.EnterScope()) _config = config;
    }

    /// <summary>Queries the printer list again and stores the result. Returns the new list.</summary>
    public async Task<PrinterScan> RefreshAsync(CancellationToken cancellationToken)
    {
        // The listing is awaited before the lock is taken, because a Lock scope cannot span an
        // await.
        var printers = await _source.ListAsync(cancellationToken).ConfigureAwait(false);

        DeviceConfig config;
        // The config is read once, so the whole scan uses one config even if ApplyConfig runs
        // during the listing.
        using (_gate.EnterScope()) config = _config;

        // Ordinal sets: a preferred or manually added id matches only with identical case.
        var scan = _scanner.Scan(printers, new ScanOptions
        {
            PreferredIds = config.EffectivePreferredIds.ToHashSet(StringComparer.Ordinal),
            ManuallyAddedIds = config.EffectiveManuallyAddedIds.ToHashSet(StringComparer.Ordinal)
        });
        // Whichever refresh finishes last is the one stored.
        using (_gate.EnterScope()) _current = scan;
        return scan;
    }

    /// <summary>
    /// Looks up the registered printer the server sent by id, together with its config line
    /// (language and paper). Returns null when the printer is not registered.
    /// </summary>
    public PrintTarget? Find(string printerId)
    {
        PrinterScan? scan;
        DeviceConfig config;
        // Scan and config are copied in one scope, so the lookup pairs a scan with the config from
        // the same moment.
        using (_gate.EnterScope())
        {
            scan = _current;
            config = _config;
        }

        var printer = scan?.Registered.FirstOrDefault(p =>
            string.Equals(p.Id, printerId, StringComparison.Ordinal));
        // A printer that was skipped or is unknown gives null, even if the config has a line for
        // it.
        if (printer is null) return null;

        var line = config.Printers.FirstOrDefault(p =>
            string.Equals(p.Id, printerId, StringComparison.Ordinal));
        // The configured language wins over the scanner's suggestion. Paper stays null when the
        // config has no line for this printer.
        return new PrintTarget(printer.Id, printer.Info.Name,
            line?.Language ?? printer.SuggestedLanguage, line?.Paper);
    }
}
