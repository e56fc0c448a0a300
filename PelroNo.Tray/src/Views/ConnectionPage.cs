using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using PelroNo.Core.Ui;

namespace PelroNo.Tray.Views;

/// The connection page — the face everyone sees. Bound to TrayModel, so the pairing
/// code, the status and the buttons all react to the daemon without any polling here.
public partial class ConnectionPage : System.Windows.Controls.Page
{
    public ConnectionPage()
    {
        InitializeComponent();
        DataContext = App.Model;
        App.Model.Paired += OnPaired;
        // The page subscribes to a model that outlives it, so the handler is removed on unload;
        // otherwise every page ever built would keep toasting and animating on each pairing.
        Unloaded += (_, _) => App.Model.Paired -= OnPaired;
    }

    /// Opens Torvedor Web at the pairing link, provided the link is allowed for the address
    /// this daemon is pointed at.
    private void OnOpenTorvedor(object sender, RoutedEventArgs e)
    {
        var model = App.Model;

        // Both a missing link and one not allowed for the configured server address end here,
        // before anything is copied or launched.
        if (model.PairingUrl is not { } url || !SafeLinks.IsAllowed(url, model.ServerAddress))
        {
            // The user pairs by hand with the code that is on this screen.
            MainWindow.Notify(T.Get("conn.no_link"), false);
            return;
        }

        // When the link does not carry the code, the code goes on the clipboard for the
        // user to paste once Torvedor Web is open.
        var copied = false;
        if (!model.PairingUrlFillsCode)
        {
            // Copied before the browser starts, so the code is already on the clipboard when the
            // page opens.
            copied = CopyCode(false);
        }

        try
        {
            // UseShellExecute hands the URL to the default browser; without it the link would be
            // run as an executable and fail.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            // When the copy failed, the user types the code from this screen instead.
            MainWindow.Notify(model.PairingUrlFillsCode
                ? T.Get("conn.torvedor_opened")
                : copied ? T.Format("conn.torvedor_opened_copied", model.CodeDisplay) : T.Get("conn.no_link"), false);
        }
        catch (Win32Exception)
        {
            // The link could not be opened. Say so rather than turning a click into a silence.
            MainWindow.Notify(T.Get("conn.no_link"), true);
        }
    }

    private void OnCopyCode(object sender, RoutedEventArgs e) => CopyCode(notify: true);

    private static bool CopyCode(bool notify)
    {
        try
        {
            // The raw code goes on the clipboard while toasts show CodeDisplay, so the pasted text
            // is what the model holds rather than its display form.
            System.Windows.Clipboard.SetText(App.Model.Code);

            if (notify)
            {
                MainWindow.Notify(T.Format("conn.code_copied", App.Model.CodeDisplay), false);
            }

            return true;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Another process holds the clipboard: a copy click says it failed; the caller that
            // opens Torvedor says so in its own toast.
            if (notify)
            {
                MainWindow.Notify(T.Get("err.failed"), true);
            }

            return false;
        }
    }

    private async void OnNewCode(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which Notify needs.
        var error = await App.Model.RunAsync("new_code", null).ConfigureAwait(true);

        if (error is not null)
        {
            MainWindow.Notify(error, true);
        }
    }

    private async void OnDisconnect(object sender, RoutedEventArgs e)
    {
        // Ask first: forgetting silently until the next job fails looks like a broken queue.
        var dialog = new Wpf.Ui.Controls.MessageBox
        {
            Title = T.Get("conn.disconnect.dialog.title"),
            Content = T.Get("conn.disconnect.dialog.text"),
            PrimaryButtonText = T.Get("conn.disconnect.button"),
            PrimaryButtonAppearance = Wpf.Ui.Controls.ControlAppearance.Danger,
            CloseButtonText = T.Get("common.cancel")
        };

        // Closing the dialog or choosing cancel both count as no; only the primary button
        // disconnects.
        if (await dialog.ShowDialogAsync().ConfigureAwait(true) != Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            return;
        }

        var error = await App.UnpairAsync().ConfigureAwait(true);

        // A failed unpair shows its own error text as an error toast, and success shows the done
        // message.
        MainWindow.Notify(error ?? T.Get("conn.disconnect.done"), error is not null);
    }

    private void OnPaired(object? sender, EventArgs e)
    {
        MainWindow.Notify(T.Get("conn.paired"), false);

        // Reduced motion gets none.
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        // Starts at 70% scale and springs back to full size over one second.
        var spring = new DoubleAnimation(0.7, 1, TimeSpan.FromSeconds(1))
        {
            EasingFunction = new ElasticEase { Oscillations = 2, Springiness = 4 }
        };

        // The same animation drives both axes so the logo keeps its proportions.
        LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, spring);
        LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, spring);
    }
}
