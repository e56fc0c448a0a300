/*
 * Two shared converters map a bound count to Visibility. One shows an element only at zero and the
 * other only otherwise, and both come from one private class that holds the direction.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PelroNo.Tray;

/// <summary>Count-to-Visibility converters for XAML bindings.</summary>
public static class Converters
{
    /// <summary>Visible when the count is zero.</summary>
    public static IValueConverter ZeroToVisible { get; } = new CountConverter(whenZero: true);

    /// <summary>Visible when the count is non-zero.</summary>
    public static IValueConverter NonZeroToVisible { get; } = new CountConverter(whenZero: false);

    private sealed class CountConverter(bool whenZero) : IValueConverter
    {
        /// <summary>
        /// Only a boxed int equal to 0 counts as zero, so null or a long 0 makes ZeroToVisible
        /// collapse. A value of 3 gives false == false, which is Visible under NonZeroToVisible.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            (value is int n && n == 0) == whenZero ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// One-way only: binding back throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
