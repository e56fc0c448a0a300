/*
 * Backs the About page, which binds to the shared App.Model. It sends the check_updates and
 * install_update commands through RunAsync and opens the update link. Each async handler disables
 * its button while awaiting and passes a non-null error string to MainWindow.Notify.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PelroNo.Core.Ipc;

namespace PelroNo.Tray.Views;

/// <summary>
/// Azonosítók, verzió és frissítések.
/// </summary>
public partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
        DataContext = App.Model;
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        CheckButton.Content = T.Get("about.checking");

        // ConfigureAwait(true) resumes on the UI thread, which the button changes that follow
        // require. A null result means the command succeeded.
        var error = await App.Model.RunAsync("check_updates").ConfigureAwait(true);
        CheckButton.Content = T.Get("about.check");
        CheckButton.IsEnabled = true;

        // Az eredménye az UpdateText/UpdateUrl propertykon, soha nem a snackbarban.
        if (error is not null)
        {
            MainWindow.Notify(error, error: true);
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        var error = await App.Model.RunAsync("install_update").ConfigureAwait(true);
        InstallButton.IsEnabled = true;

        // On success the queued message is shown as information; on failure the error text is
        // shown flagged as an error.
        MainWindow.Notify(error ?? T.Get("about.install_queued"), error is not null);
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        // Csak abszolút HTTPS linket nyitunk meg.
        string? url = App.Model.UpdateUrl;
        if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            // Shell execution hands the URL to the system's default handler, and the returned
            // process is discarded.
            _ = Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }
}
