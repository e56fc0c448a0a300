using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using PelroNo.Core.Ipc;
using PelroNo.Tray.Views;
using Wpf.Ui.Appearance;

namespace PelroNo.Tray;

/// <summary>PelroNo tray application.</summary>
public partial class App : Application
{
    /// <summary>Soft brand accent.</summary>
    public static readonly Color TorvedorViolet = Color.FromRgb(0x73, 0x67, 0xF0);

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so another signed-in user can run
    /// their own tray.
    /// </summary>
    private const string InstanceName = @"Local\PelroNo.Tray";

    /// <summary>One tray process only.</summary>
    private Mutex? _single;
    /// <summary>
    /// Auto-reset event named "Local\PelroNo.Tray.Show"; a later launch sets it and one waiter
    /// wakes per set.
    /// </summary>
    private EventWaitHandle? _showSignal;

    /// <summary>Live DTO model shared by the window and the tray icon.</summary>
    public static TrayModel Model { get; private set; } = null!;

    private CancellationTokenSource? _stop;
    private TrayIcon? _tray;
    /// <summary>The open window (later launches expose this one).</summary>
    private MainWindow? _window;

    /// <summary>True once the tray Exit was chosen — closing the window then really closes.</summary>
    public static bool IsExiting { get; private set; }

    /// <summary>The running tray application.</summary>
    public static new App Current => (App)Application.Current;

    /// <summary>Command-line argument that runs this executable as the hidden unpair helper.</summary>
    public const string UnpairArgument = "--unpair";

    /// <summary>True when this process runs elevated.</summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Hidden one-shot self-elevation entry point; exit code communicates the result to the spawner.</summary>
    private static async Task<int> RunUnpairHelperAsync()
    {
        // Hard 30-second cap on the whole helper run, covering connect and reply, so a stalled
        // service cannot leave an elevated process behind.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var client = new IpcClient(IpcClient.NamedPipe("PelroNo.Agent.v1"),
            new IpcClientOptions { ReconnectDelay = TimeSpan.FromMilliseconds(200) });
        // Not awaited: the client keeps connecting in the background while the loop below polls
        // IsConnected.
        client.RunAsync(stop.Token);

        // The connect wait is 10 seconds polled every 100 ms, separate from the 30-second overall
        // token; on timeout the exit code is 3.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!client.IsConnected && DateTime.UtcNow < deadline)
            await Task.Delay(100).ConfigureAwait(false);
        if (!client.IsConnected)
            return 3;

        var reply = await client.SendAsync("unpair", null, stop.Token).ConfigureAwait(false);
        // Stops the background client loop once the reply is in, so the helper can exit.
        await stop.CancelAsync().ConfigureAwait(false);
        // 0 ok · 2 admin_required · 3 service_unavailable · 1 anything else.
        return reply.Ok == true
            ? 0
            : reply.Error switch { "admin_required" => 2, "service_unavailable" => 3, _ => 1 };
    }

    /// <summary>Breaking the link needs elevation. When this process is not elevated, the
    /// operation runs in a hidden elevated child of this same executable, which talks to the
    /// service as a second client. A declined UAC prompt is reported as admin_required.</summary>
    public static async Task<string?> UnpairAsync()
    {
        if (IsElevated)
            return await Model.RunAsync("unpair").ConfigureAwait(true);

        try
        {
            // UseShellExecute with Verb "runas" is what brings up the UAC prompt; the child is
            // this same executable with the unpair argument.
            var info = new ProcessStartInfo(Environment.ProcessPath!, UnpairArgument)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            using var helper = Process.Start(info);
            if (helper is null)
                return TrayModel.ErrorText("failed");
            // Resumes on the UI thread, because the result is shown in the window.
            await helper.WaitForExitAsync().ConfigureAwait(true);
            // These exit codes must match the ones RunUnpairHelperAsync returns: 0 ok, 2
            // admin_required, 3 service_unavailable, anything else failed.
            return helper.ExitCode switch
            {
                0 => null,
                2 => TrayModel.ErrorText("admin_required"),
                3 => TrayModel.ErrorText("service_unavailable"),
                _ => TrayModel.ErrorText("failed"),
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return TrayModel.ErrorText("admin_required"); // UAC declined
        }
    }

    /// <inheritdoc />
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The helper path returns before the mutex is created, so an elevated helper never counts
        // as the running tray instance.
        if (e.Args.Contains(UnpairArgument, StringComparer.OrdinalIgnoreCase))
        {
            var code = await RunUnpairHelperAsync();
            Shutdown(code);
            return;
        }

        // The mutex stays held until OnExit disposes it, which marks this process as the single
        // tray instance.
        _single = new Mutex(initiallyOwned: true, name: InstanceName, out var isFirst);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PelroNo.Tray.Show");

        // Shutdown goes through OnExit, which disposes both handles; the event was set before
        // that.
        if (!isFirst)
        {
            // A later launch exposes the running one and exits immediately — never a second tray icon.
            _showSignal.Set();
            Shutdown();
            return;
        }

        ApplicationThemeManager.ApplySystemTheme();
        ApplicationAccentColorManager.Apply(TorvedorViolet, ApplicationThemeManager.GetAppTheme(), false, false);

        // Model must be assigned before TrayIcon and MainWindow are built, because both read
        // App.Model.
        _stop = new CancellationTokenSource();
        var client = new IpcClient(IpcClient.NamedPipe("PelroNo.Agent.v1"));
        Model = new TrayModel(client, Dispatcher);
        client.RunAsync(_stop.Token);

        _tray = new TrayIcon(Model);
        _window = new MainWindow();
        // With --minimized only the tray icon appears; the window is built anyway, so a later show
        // needs no construction.
        if (!e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            ShowWindow(splash: true);

        // Waiting runs on a pool thread because WaitAny blocks; showing the window is marshalled
        // back to the dispatcher.
        _ = Task.Run(() => WaitForShowSignal(_stop.Token));
    }

    /// <summary>Opens (or exposes/refreshes) the window, optionally on a specific page with a splash.</summary>
    public void ShowWindow(bool splash = false, Type? page = null)
    {
        if (_window is null)
            return;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
        if (splash)
            _window.PlaySplash();
        if (page is not null)
            _window.Navigate(page);
        // Each show also asks the agent for an update check; the result is not awaited.
        Model.RunAsync("check_updates");
    }

    /// <summary>Shows the one-time tip that the app keeps running in the tray.</summary>
    public void TrayIconClosedTip() => _tray?.ShowClosedTip();

    /// <summary>Tray "Exit".</summary>
    public void ExitApp()
    {
        IsExiting = true;
        // _single is intentionally NOT released here: if Shutdown() is delayed (keep-running),
        // the process is still alive, and a window opened meanwhile must expose THIS instance.
        _stop?.Cancel();
        // Hiding the icon now keeps it from lingering while Shutdown completes; OnExit disposes it
        // again.
        _tray?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _stop?.Cancel();
        _tray?.Dispose();
        _showSignal?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }

    private void WaitForShowSignal(CancellationToken cancellationToken)
    {
        var handles = new[] { _showSignal!, cancellationToken.WaitHandle };
        // Index 0 is the show event, so any cancellation ends the loop.
        while (WaitHandle.WaitAny(handles) == 0)
            Dispatcher.BeginInvoke(() => ShowWindow());
    }
}
