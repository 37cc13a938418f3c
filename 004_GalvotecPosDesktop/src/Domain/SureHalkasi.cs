/*
 * Turns an order's waiting minutes into a ring display. Progress gives the filled fraction against
 * a threshold, Percent and IsLate use the same inputs, and Value, Unit and Text format the
 * minutes. Arc rounds a fraction to a whole percent and returns a frozen WPF geometry for it. That
 * geometry is built once by CreateArc and then reused from a shared cache of 101 slots, one for
 * each percent from 0 to 100.
 */
namespace Galvotec.Pos.Desktop.Domain;

using System;
using System.Globalization;

/// <summary>
/// Siparişin bekleme süresini gösteren ilerleme yayı. Halka, süre eşiğe
/// (varsayılan 90 dakika) yaklaştıkça dolar; eşik aşılınca sipariş geç sayılır.
/// </summary>
public static class SureHalkasi
{
    public const int DefaultThresholdMinutes = 90;

    /// <summary>
    /// The ring is drawn in a 48 by 48 box centred at (24, 24), and a radius of 22 leaves 2 units
    /// to each edge.
    /// </summary>
    public const double Box = 48.0;
    public const double Radius = 22.0;

    private static readonly System.Windows.Media.Geometry[] ArcCache = new System.Windows.Media.Geometry[101];

    public static double Progress(int minutes, int threshold = DefaultThresholdMinutes)
    {
        // A zero or negative threshold shows a full ring instead of being used as a divisor. For
        // example, 45 of 90 gives 0.5 and 120 of 90 clamps to 1.
        if (threshold <= 0) return 1;
        return Math.Clamp(minutes / (double)threshold, 0, 1);
    }

    public static int Percent(int minutes, int threshold = DefaultThresholdMinutes)
    {
        return (int)Math.Round(Progress(minutes, threshold) * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The test is strictly greater, so at 90 of 90 the ring is full but the order is not yet late.
    /// </summary>
    public static bool IsLate(int minutes, int threshold = DefaultThresholdMinutes) => minutes > threshold;

    public static string Value(int minutes)
    {
        if (minutes >= 60)
        {
            // For example, 125 becomes "2:05" with the unit "sa". Anything below 60, negatives
            // included, stays a plain number with "dk".
            return string.Create(CultureInfo.InvariantCulture, $"{minutes / 60}:{minutes % 60:00}");
        }
        return minutes.ToString(CultureInfo.InvariantCulture);
    }

    public static string Unit(int minutes) => minutes >= 60 ? "sa" : "dk";

    public static string Text(int minutes) => Value(minutes) + " " + Unit(minutes);

    public static System.Windows.Media.Geometry Arc(double progress)
    {
        int percent = (int)Math.Round(Math.Clamp(progress, 0, 1) * 100,
            MidpointRounding.AwayFromZero);
        return ArcCache[percent] ??= CreateArc(percent);
    }

    private static System.Windows.Media.Geometry CreateArc(int a)
    {
        if (a <= 0)
        {
            System.Windows.Media.Geometry g = System.Windows.Media.Geometry.Empty.Clone();
            g.Freeze();
            return g;
        }
        // A full ring is an ellipse because an arc that ends where it starts draws nothing.
        if (a >= 100)
        {
            System.Windows.Media.EllipseGeometry d = new System.Windows.Media.EllipseGeometry(
                new System.Windows.Point(Box / 2, Box / 2), Radius, Radius);
            d.Freeze();
            return d;
        }
        // The angle runs clockwise from twelve o'clock, so at 25 percent the end point is (46,
        // 24).
        double angle = a / 100.0 * 2.0 * Math.PI;
        System.Windows.Point start = new System.Windows.Point(Box / 2, Box / 2 - Radius);
        System.Windows.Point end = new System.Windows.Point(
            Box / 2 + Radius * Math.Sin(angle),
            Box / 2 - Radius * Math.Cos(angle));
        System.Windows.Media.PathFigure figure = new System.Windows.Media.PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };
        // Above 50 percent the long arc is needed; otherwise 75 percent would draw the short arc
        // of 25 percent.
        figure.Segments.Add(new System.Windows.Media.ArcSegment(
            end,
            new System.Windows.Size(Radius, Radius),
            0,
            isLargeArc: a > 50,
            sweepDirection: System.Windows.Media.SweepDirection.Clockwise,
            isStroked: true));
        System.Windows.Media.PathGeometry g2 = new System.Windows.Media.PathGeometry();
        g2.Figures.Add(figure);
        g2.Freeze();
        return g2;
    }
}
