/*
 * Shows the notification-area icon, whose image and tooltip follow the model's status summary. Its
 * context menu opens the window, sends refresh and new-code commands through the model, opens the
 * logs page, or exits. Three colored icons are loaded once from embedded resources and swapped in
 * on each model change. Dispose hides the icon and frees all three.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelroNo.Core.Ui;
using PelroNo.Tray.Views;
using WinForms = System.Windows.Forms;
using WinDrawing = System.Drawing;

namespace PelroNo.Tray;

/// <summary>Owns the notification-area icon and its context menu.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly TrayModel _model;
    /// <summary>
    /// Only Green, Yellow and Red have entries; indexing with any other color throws.
    /// </summary>
    private readonly Dictionary<TrayColor, WinDrawing.Icon> _icons;
    private readonly WinForms.ToolStripMenuItem _newCode;
    private bool _closedTipShown;

    public TrayIcon(TrayModel model)
    {
        _model = model;
        _icons = new Dictionary<TrayColor, WinDrawing.Icon>
        {
            [TrayColor.Green] = Load("tray-green.ico"),
            [TrayColor.Yellow] = Load("tray-yellow.ico"),
            [TrayColor.Red] = Load("tray-red.ico"),
        };

        var menu = new WinForms.ContextMenuStrip();
        // Labels are translated once at construction in the UI culture current at that moment.
        menu.Items.Add(T.Get("tray.open"), null, (_, _) => App.Current.ShowWindow());
        menu.Items.Add(T.Get("tray.refresh"), null, async (_, _) => await _model.RunAsync("refresh_printers").ConfigureAwait(true));
        menu.Items.Add(T.Get("tray.logs"), null, (_, _) => App.Current.ShowWindow(page: typeof(LogsPage)));
        _newCode = new WinForms.ToolStripMenuItem(T.Get("tray.new_code"), null, async (_, _) => await _model.RunAsync("new_code").ConfigureAwait(true));
        menu.Items.Add(_newCode);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(T.Get("tray.exit"), null, (_, _) => App.Current.ExitApp());
        // Checked each time the menu opens, so "new code" is listed only while the model is
        // unpaired and holds an issued code.
        menu.Opening += (_, _) => _newCode.Visible = _model.ShowCode;

        _icon = new WinForms.NotifyIcon
        {
            Icon = _icons[model.Summary.Color],
            Text = Tooltip(model.Summary.Tooltip),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // A left click and "Open" use the same show path (show + bring to front).
        _icon.MouseClick += (_, e) =>
        {
            // Right clicks are left to the context menu.
            if (e.Button == WinForms.MouseButtons.Left)
                App.Current.ShowWindow();
        };
        _icon.BalloonTipClicked += (_, _) => App.Current.ShowWindow();
        // Both events lead to Update, which compares before assigning, so repeated notifications
        // change nothing visible.
        model.PropertyChanged += (_, _) => Update();
        model.ColorChanged += (_, _) => Update();
    }

    /// <summary>First time the user closes the window: one balloon that the app keeps
    /// running in the tray.</summary>
    public void ShowClosedTip()
    {
        // The flag lives on this instance, so the balloon shows once per TrayIcon.
        if (_closedTipShown)
            return;
        _closedTipShown = true;
        // The 5000 ms value is the balloon timeout.
        _icon.ShowBalloonTip(5000, T.Get("tray.closed.title"), T.Get("tray.closed.text"), WinForms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        foreach (var icon in _icons.Values)
            icon.Dispose();
    }

    private void Update()
    {
        var colored = _icons[_model.Summary.Color];
        // A reference comparison is enough because every icon value comes from the same
        // dictionary.
        if (!ReferenceEquals(_icon.Icon, colored))
            _icon.Icon = colored;
        // Text longer than 120 characters is cut to 120 plus an ellipsis; 150 characters become
        // 121.
        var tip = Tooltip(_model.Summary.Tooltip);
        if (_icon.Text != tip)
            _icon.Text = tip;
    }

    /// <summary>Notify-icon text is capped at 127 chars by the OS.</summary>
    private static string Tooltip(string text) => text.Length <= 120 ? text : text[..120] + "…";

    private static WinDrawing.Icon Load(string name)
    {
        // Resource names must match the manifest names exactly; a missing icon throws inside the
        // constructor.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Missing resource {name}.");
        // The icon is requested at the system small-icon size. The stream is disposed when Load
        // returns.
        return new WinDrawing.Icon(stream, WinForms.SystemInformation.SmallIconSize);
    }
}
