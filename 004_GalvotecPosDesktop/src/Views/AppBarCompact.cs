using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// App bar compaction: the status bar is adaptive instead of truncating.
/// With enough width all segments are shown; otherwise the detail text collapses.
/// Breakpoint: 1600px.
/// </summary>
public static class AppBarCompact
{
    // Named converters for XAML.
    public static IValueConverter Wide { get; } = new WidthVisibility(wide: true);
    public static IValueConverter Narrow { get; } = new WidthVisibility(wide: false);
    public static IValueConverter LocalClock { get; } = new LocalClockConverter();

    /// <summary>wide=true → Visible when the width is >= 1600; wide=false → Visible when the width is < 1600.</summary>
    private sealed class WidthVisibility(bool wide) : IValueConverter
    {
        /// <summary>
        /// Non-double values (unset or null width) give Collapsed for both converters, so neither
        /// variant shows until a width arrives.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double width && IsWide(width) == wide ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>UTC ExpiresAt → "HH:mm" in local culture; empty for null.</summary>
    private sealed class LocalClockConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a DateTimeOffset becomes null and renders as an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            Clock(value as DateTimeOffset?);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>Is there enough width for the full segment display.</summary>
    public static bool IsWide(double width) => !double.IsNaN(width) && width >= 1600d;

    /// <summary>
    /// The local clock value for a UTC ExpiresAt ("HH:mm", culture-based).
    /// Empty when null or when the value is not a date (defensive converter).
    /// </summary>
    public static string Clock(DateTimeOffset? until) =>
        until is { } d
            ? d.ToLocalTime().ToString("HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
            : string.Empty;
}
