/*
 * Static helpers for chart drawing. They build one-line formatted text for an element, read and
 * blend colours, round an axis maximum up to a round value and shorten axis numbers.
 * LineChartControl uses NiceMax and Compact together, so the top gridline label is always a round
 * number.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Views.Reports.Controls;

/// <summary>Chart çizici ortak yardımcılar: metin oluşturma, renk türetme ve eksen aralığı hesabı.</summary>
internal static class ChartDraw
{
    /// <summary>
    /// Uses the owner's inherited font family and its DPI scale, so chart labels match the
    /// surrounding UI. Text is limited to one line and trimmed with an ellipsis.
    /// </summary>
    public static FormattedText Text(FrameworkElement owner, string text, double size, Brush brush,
        TextAlignment align = TextAlignment.Left, double maxWidth = double.PositiveInfinity)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(owner), FontStyles.Normal, FontWeights.Normal,
                FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(owner).PixelsPerDip)
        { TextAlignment = align, Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        // Trimming only applies when a finite width is given. The width is kept at least 1, so
        // zero or negative widths never reach MaxTextWidth.
        if (!double.IsInfinity(maxWidth)) ft.MaxTextWidth = Math.Max(1, maxWidth);
        return ft;
    }

    /// <summary>Fırça rengi; SolidColorBrush değilse fallback.</summary>
    public static Color ColorOf(Brush? brush, Color fallback) =>
        brush is SolidColorBrush s ? s.Color : fallback;

    public static Color Lerp(Color a, Color b, double t)
    {
        // Clamping keeps the result between the two colours. Color.FromRgb drops alpha, so the
        // blend is always opaque.
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>Değeri bir üst yuvarlak eksen sınırına (1, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10 × 10^n) yuvarlar.</summary>
    public static decimal NiceMax(decimal max)
    {
        if (max <= 0) return 1;
        // order is the power of ten at or below max. For example, 340 gives order 100 and then
        // rounds up to 4 × 100 = 400.
        decimal order = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)max)));
        foreach (decimal f in new[] { 1m, 1.5m, 2m, 2.5m, 3m, 4m, 5m, 6m, 8m, 10m })
        {
            if (f * order >= max) return f * order;
        }
        return max;
    }

    /// <summary>Eksen etiketi: kısa sayı (1.200 → "1.2 B").</summary>
    public static string Compact(decimal v)
    {
        // For example, 2,500,000 becomes "2.5 Mn" and 1,200 becomes "1.2 B". The decimal separator
        // follows the current culture.
        if (Math.Abs(v) >= 1_000_000) return (v / 1_000_000).ToString("0.##", CultureInfo.CurrentCulture) + " Mn";
        if (Math.Abs(v) >= 1_000) return (v / 1_000).ToString("0.#", CultureInfo.CurrentCulture) + " B";
        return v.ToString("0", CultureInfo.CurrentCulture);
    }
}
