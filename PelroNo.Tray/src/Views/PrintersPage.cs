using System;
using System.Windows.Controls;
using System.Windows;

namespace PelroNo.Tray.Views;

/// The installed printers, bound to the model.
public partial class PrintersPage : System.Windows.Controls.Page
{
    public PrintersPage()
    {
        InitializeComponent();
        DataContext = App.Model;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        var error = await App.Model.RunAsync("refresh_printers", null).ConfigureAwait(true);

        if (error is not null)
        {
            MainWindow.Notify(error, true);
        }
    }

    private async void OnTestPrint(object sender, RoutedEventArgs e)
    {
        // The tile arrives on the button's Tag — the template binds it there, so the click
        // needs no element name or tree walk to find its row.
        if (sender is not FrameworkElement { Tag: PrinterRow row })
        {
            return;
        }

        // Clearing the earlier result first means a stale outcome never sits beside a test that is
        // running.
        row.Testing = true;
        row.TestResult = string.Empty;

        // The row reference is held across the await, so the result lands on the same tile even if
        // the list refreshes meanwhile.
        var error = await App.Model.RunAsync("test_print", row.Id).ConfigureAwait(true);

        // The result lands under the tile; the toast repeats it only when it failed, so a
        // working printer that the user did not ask about does not chime at them.
        row.Testing = false;
        // Always ends as either ok or failed; Testing is reset on both paths.
        row.TestResult = "· " + T.Get(error is null ? "prn.test_ok" : "prn.test_failed");

        if (error is not null)
        {
            MainWindow.Notify(error, true);
        }
    }
}
