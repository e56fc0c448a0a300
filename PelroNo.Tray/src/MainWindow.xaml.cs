/*
 * Hosts the main window. It points the process-wide snackbar service at this window's presenter
 * and opens the connection page once loaded. The navigation pane folds on narrow widths, and a
 * timed splash overlay can play. Closing only hides the window unless the app is exiting, so the
 * same instance can be shown again. The static Notify lets any code post a four-second message
 * through that one snackbar.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PelroNo.Tray.Views;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace PelroNo.Tray;

/// <summary>Fluent main window with a navigation column and a splash overlay.</summary>
public partial class MainWindow : FluentWindow
{
    private const double CompactWidth = 641;

    /// <summary>Window-level Snackbar host.</summary>
    private static readonly SnackbarService Snackbar = new();

    public MainWindow()
    {
        InitializeComponent();
        // The service is static, so whichever window was constructed last owns the presenter that
        // Notify uses.
        Snackbar.SetSnackbarPresenter(Snackbars);
        Loaded += (_, _) =>
        {
            // Follows system theme changes with a Mica backdrop.
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, false);
            RootNavigation.Navigate(typeof(ConnectionPage));
        };
        SizeChanged += OnSizeChanged;
    }

    /// <summary>Shows a snackbar from any tray window.</summary>
    public static void Notify(string message, bool error = false) =>
        Snackbar.Show("PelroNo", message, error ? ControlAppearance.Danger : ControlAppearance.Secondary,
            new SymbolIcon(error ? SymbolRegular.ErrorCircle24 : SymbolRegular.Checkmark24), TimeSpan.FromSeconds(4));

    /// <summary>Navigates to a destination page.</summary>
    public void Navigate(Type page) => RootNavigation.Navigate(page);

    /// <summary>Plays the short splash when client-area animations are enabled.</summary>
    public void PlaySplash()
    {
        // With client-area animations off, the overlay is never made visible, so there is nothing
        // to hide.
        if (!SystemParameters.ClientAreaAnimation)
            return;

        // Timeline: scale grows from 0.6 to 1 over 0 to 0.7 s, the word fades in over 0.7 to 1.1
        // s, and the tag over 1.3 to 1.7 s. The whole overlay fades from 1.9 s to 2.25 s and is
        // then collapsed.
        Splash.Visibility = Visibility.Visible;
        Splash.Opacity = 1;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        SplashScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.6, 1, TimeSpan.FromSeconds(0.7)) { EasingFunction = ease });
        SplashScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.6, 1, TimeSpan.FromSeconds(0.7)) { EasingFunction = ease });
        SplashWord.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4)) { BeginTime = TimeSpan.FromSeconds(0.7) });
        SplashTag.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4)) { BeginTime = TimeSpan.FromSeconds(1.3) });
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.35)) { BeginTime = TimeSpan.FromSeconds(1.9) };
        // Both this and a click on the overlay end in HideSplash, so an early click skips the
        // rest.
        fade.Completed += (_, _) => HideSplash();
        Splash.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Window close only hides it; the process keeps running in the tray.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // After the tray Exit, closing goes through normally and the window really closes.
        if (App.IsExiting)
        {
            base.OnClosing(e);
            return;
        }
        // Cancelling and hiding keeps this window object alive for later ShowWindow calls.
        e.Cancel = true;
        Hide();
        // The balloon appears only the first time the window is closed.
        App.Current.TrayIconClosedTip();
        base.OnClosing(e);
    }

    private void OnSplashClick(object sender, MouseButtonEventArgs e) => HideSplash();

    private void HideSplash()
    {
        // Removing the fade stops its animated Opacity from overriding the local value, so the
        // next splash starts from a clean state.
        Splash.BeginAnimation(OpacityProperty, null);
        Splash.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The pane stays open at 641 DIPs or wider; at 640 it folds.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) =>
        RootNavigation.IsPaneOpen = e.NewSize.Width >= CompactWidth;
}
