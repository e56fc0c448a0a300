/*
 * Lists the PC's printers with a WMI query on Win32_Printer and reports printer additions,
 * removals and changes through one event without payload. ListAsync runs the query on a
 * thread-pool task and maps each row to a PrinterInfo. StartWatching opens one event watcher per
 * event class, each raising PrintersChanged, and Dispose stops and releases them.
 */
using System.Globalization;
using System.Management;
using PelroNo.Core.Agent;
using PelroNo.Core.Discovery;

namespace PelroNo.Windows;

/// <summary>
/// The PC's printers from WMI's Win32_Printer, and WMI's creation, deletion and change events for
/// them as <see cref="IPrinterChangeSource.PrintersChanged"/>.
/// </summary>
public sealed class WmiPrinterSource : IPrinterSource, IPrinterChangeSource, IDisposable
{
    private const string Query =
        "SELECT Name, PortName, DriverName, Attributes, Default, WorkOffline, PrinterStatus, DetectedErrorState FROM Win32_Printer";

    private static readonly string[] EventClasses =
        ["__InstanceCreationEvent", "__InstanceDeletionEvent", "__InstanceModificationEvent"];

    private readonly List<ManagementEventWatcher> _watchers = [];

    public event EventHandler? PrintersChanged;

    public Task<IReadOnlyList<PrinterInfo>> ListAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<PrinterInfo>>(() =>
        {
            using var searcher = new ManagementObjectSearcher(Query);
            using var rows = searcher.Get();
            // Missing values fall back: strings to empty, Attributes to 0 and the two flags to
            // false, while PrinterStatus and DetectedErrorState stay null through ToInt.
            return rows.Cast<ManagementBaseObject>().Select(row => new PrinterInfo(
                Name: row["Name"] as string ?? string.Empty,
                PortName: row["PortName"] as string ?? string.Empty,
                DriverName: row["DriverName"] as string ?? string.Empty,
                Attributes: Convert.ToUInt32(row["Attributes"] ?? 0u, CultureInfo.InvariantCulture),
                IsDefault: row["Default"] as bool? ?? false,
                WorkOffline: row["WorkOffline"] as bool? ?? false,
                PrinterStatus: ToInt(row["PrinterStatus"]),
                DetectedErrorState: ToInt(row["DetectedErrorState"]))).ToArray();
        }, cancellationToken);

    /// <summary>Starts the WMI event watchers; throws <see cref="ManagementException"/> where WMI
    /// events are not available.</summary>
    public void StartWatching()
    {
        foreach (var eventClass in EventClasses)
        {
            // WITHIN 5 makes WMI poll every 5 seconds, so a change can reach PrintersChanged about
            // 5 seconds late; the event carries no detail, so a listener has to list again.
            var watcher = new ManagementEventWatcher(new WqlEventQuery(
                $"SELECT * FROM {eventClass} WITHIN 5 WHERE TargetInstance ISA 'Win32_Printer'"));
            watcher.EventArrived += (_, _) => PrintersChanged?.Invoke(this, EventArgs.Empty);
            // The watcher is kept before Start, so one whose Start throws is still stopped and
            // disposed by Dispose.
            _watchers.Add(watcher);
            watcher.Start();
        }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Stop();
            watcher.Dispose();
        }

        // Clearing lets Dispose run again without touching released watchers.
        _watchers.Clear();
    }

    private static int? ToInt(object? value) =>
        value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
}
