using System.Windows;

namespace PelroNo.Tray.Views;

/// The full log, for when the user is working out something odd, plus the copy button
/// that puts the support text on the clipboard.
public partial class LogsPage : System.Windows.Controls.Page
{
    public LogsPage()
    {
        InitializeComponent();
        DataContext = App.Model;
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            // Fetched at click time so the copied text includes every line logged up to now.
            Clipboard.SetText(App.Model.SupportText());
            MainWindow.Notify(T.Get("log.copied"), false);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            MainWindow.Notify(T.Get("err.failed"), true);
        }
    }
}
