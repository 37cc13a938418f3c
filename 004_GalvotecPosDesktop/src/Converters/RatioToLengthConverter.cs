/*
 * Turns a ratio into a pixel length: the value is clamped to 0..1 and scaled by a maximum pixel
 * count, then returned as a width or as a bottom-only Thickness, depending on AsBottomMargin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galvotec.Pos.Desktop.Converters;

public sealed class RatioToLengthConverter : IValueConverter
{
    /// <summary>
    /// False = genislik (piksel, double).
    /// True  = Margin = "0,0,0,N" olarak N piksel alt bosluk (Thickness).
    /// </summary>
    public bool AsBottomMargin { get; set; }

    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // Only decimal and double are read; any other type, including null or int, counts as 0.
        double ratio = value switch
        {
            decimal d => (double)d,
            double x => x,
            _         => 0,
        };

        double maxPx;
        {
            double p;
            // The parameter must be an invariant-culture number string such as "120"; anything
            // else falls back to 90 px.
            maxPx = double.TryParse(parameter as string,
                NumberStyles.Float, CultureInfo.InvariantCulture, out p)
                ? p : 90.0;
        }

        // 0..1 araligina kenetle
        double ratioClamped = Math.Max(0.0, Math.Min(1.0, ratio));
        double pxValue = ratioClamped * maxPx;

        // Width mode keeps any positive ratio at least 1 px wide, so 0.005 of 90 px (0.45) becomes
        // 1.
        if (!AsBottomMargin)
            return Math.Max(pxValue, ratio > 0 ? 1 : 0);

        // Alt margin; (0,0,0,N)
        return new Thickness(0, 0, 0, pxValue);
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => Binding.DoNothing;
}
