namespace PelroNo.Tray;

/// <summary>
/// Display row for one print job; Error is never null for rows built from a JobView, so HasError is
/// what tells a failure apart.
/// </summary>
public sealed record JobRow(
    string Time,
    string Document,
    string Printer,
    string Status,
    string? Error,
    Wpf.Ui.Controls.InfoBadgeSeverity Severity)
{
    /// <summary>Technikai okot az UI csak hibánál mutat.</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);
}
