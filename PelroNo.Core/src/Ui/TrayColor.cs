namespace PelroNo.Core.Ui;

/// <summary>
/// The tray icon's basic color: <b>green = all good, yellow = something needs attention, red = an actual problem</b>.
/// </summary>
public enum TrayColor
{
    Green,
    Yellow,
    /// <summary>
    /// Red marks an actual problem, not just something needing attention.
    /// </summary>
    Red
}
