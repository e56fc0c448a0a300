namespace PelroNo.Tray.Views;

/// Recent jobs, bound to the model.
public partial class JobHistoryPage : System.Windows.Controls.Page
{
    public JobHistoryPage()
    {
        InitializeComponent();
        // The page only shows model data and has no handlers of its own.
        DataContext = App.Model;
    }
}
