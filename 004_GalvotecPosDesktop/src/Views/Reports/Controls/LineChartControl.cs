/*
 * Draws a zero-based line chart entirely in OnRender: five horizontal gridlines with value labels
 * on the left, thinned category labels along the bottom, and one line per series. The vertical
 * scale comes from DrawMax, which takes the largest value across all series and rounds it up with
 * ChartDraw.NiceMax. Horizontal position depends only on the value's index. Every dependency
 * property is registered with AffectsRender, so assigning a new Series, Labels, brush or font size
 * redraws the chart. Muted series get MutedBrush, a thinner dashed pen and no point markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Views.Reports.Controls;

/// <summary>Sıfır tabanlı çizgi grafiği: yatay ızgara, otomatik ölçek, X ekseni etiketleri;
/// <see cref="ChartSeries.Muted"/> serisi soluk/kesik çizilir (örn. önceki dönem karşılaştırması).</summary>
public sealed class LineChartControl : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IReadOnlyList<ChartSeries>), typeof(LineChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(
        nameof(Labels), typeof(IReadOnlyList<string>), typeof(LineChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(
        nameof(LineBrush), typeof(Brush), typeof(LineChartControl),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MutedBrushProperty = DependencyProperty.Register(
        nameof(MutedBrush), typeof(Brush), typeof(LineChartControl),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(
        nameof(GridBrush), typeof(Brush), typeof(LineChartControl),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(
        nameof(TextBrush), typeof(Brush), typeof(LineChartControl),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FontSizeTokenProperty = DependencyProperty.Register(
        nameof(LabelFontSize), typeof(double), typeof(LineChartControl),
        new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<ChartSeries>? Series { get => (IReadOnlyList<ChartSeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IReadOnlyList<string>? Labels { get => (IReadOnlyList<string>?)GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }
    public Brush LineBrush { get => (Brush)GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }
    public Brush MutedBrush { get => (Brush)GetValue(MutedBrushProperty); set => SetValue(MutedBrushProperty, value); }
    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public double LabelFontSize { get => (double)GetValue(FontSizeTokenProperty); set => SetValue(FontSizeTokenProperty, value); }

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 180 : availableSize.Height);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Filling the whole area with a transparent brush makes the empty parts of the control
        // hit-testable too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        var series = Series;
        // With no series, or below 80×60 pixels, only the background is drawn, because the fixed
        // margins would leave almost no plot area.
        if (series is not { Count: > 0 } || w < 80 || h < 60) return;

        // The 52-pixel left margin holds the 46-pixel-wide right-aligned value labels. The
        // 22-pixel bottom margin holds one line of category labels.
        const double ml = 52, mr = 8, mt = 8, mb = 22; // sol: y-axis value labels, alt: kategori labels
        double x0 = ml, x1 = w - mr, y0 = mt, y1 = h - mb;

        var gridPen = new Pen(GridBrush, 1);
        // Y-axis: reference values with gridlines.
        decimal max = DrawMax(series);
        for (int i = 0; i <= 4; i++)
        {
            // i runs from 0 to 4, so the lines sit at 0, 25, 50, 75 and 100 % of max from the
            // bottom. With max 400 the labels read 0, 100, 200, 300 and 400.
            double y = y1 - (y1 - y0) * i / 4;
            dc.DrawLine(gridPen, new Point(x0, y), new Point(x1, y));
            var t = ChartDraw.Text(this, ChartDraw.Compact(max * i / 4m), LabelFontSize, TextBrush,
                TextAlignment.Right, 46);
            dc.DrawText(t, new Point(0, y - t.Height / 2));
        }

        // X-axis.
        int n = series.Max(s => s.Values.Count);
        // A single category is centred. Otherwise points are spread evenly from x0 to x1; for
        // example, 5 categories on a 200-pixel plot are 50 pixels apart.
        double X(int i) => n > 1 ? x0 + (x1 - x0) * i / (n - 1) : (x0 + x1) / 2;
        // max is never zero here, because NiceMax returns 1 for zero or negative input.
        double Y(decimal v) => y1 - (y1 - y0) * (double)(v / max);

        IReadOnlyList<string> labels = Labels ?? Array.Empty<string>();
        // X reads n each time it is called, so raising n to the label count here also changes the
        // spacing of the series points drawn later. This keeps points aligned with label
        // positions.
        n = Math.Max(n, labels.Count);
        // Thins labels to roughly one per 56 pixels. A 400-pixel plot has about 7.14 slots, so 24
        // labels give step ceil(24 / 7.14) = 4, and every fourth label is drawn. At least two
        // slots are always assumed.
        int step = Math.Max(1, (int)Math.Ceiling(n / Math.Max(2.0, (x1 - x0) / 56)));
        for (int i = 0; i < labels.Count; i += step)
        {
            var t = ChartDraw.Text(this, labels[i], LabelFontSize, TextBrush, TextAlignment.Center, 56);
            // Each label is centred on its point by shifting half of its 56-pixel width, then
            // clamped so it never runs past the control's left or right edge.
            dc.DrawText(t, new Point(Math.Clamp(X(i) - 28, 0, Math.Max(0, w - 56)), y1 + 4));
        }

        // Seriler sondan başa çizilir; ilk seri en üstte kalır.
        for (int si = series.Count - 1; si >= 0; si--)
        {
            var s = series[si];
            Brush brush = s.Muted ? MutedBrush : LineBrush;
            var pen = new Pen(brush, s.Muted ? 1.5 : 2.5) { LineJoin = PenLineJoin.Round };
            if (s.Muted) pen.DashStyle = DashStyles.Dash;
            // One value cannot form a line, so it is drawn as a dot and the geometry path is
            // skipped.
            if (s.Values.Count == 1)
            {
                dc.DrawEllipse(brush, null, new Point(X(0), Y(s.Values[0])), 3.5, 3.5);
                continue;
            }
            // A series with no values produces an empty geometry and draws nothing.
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                for (int i = 0; i < s.Values.Count; i++)
                {
                    var p = new Point(X(i), Y(s.Values[i]));
                    // The figure stays open and unfilled; each segment is stroked with a smooth
                    // join.
                    if (i == 0) ctx.BeginFigure(p, false, false); else ctx.LineTo(p, true, true);
                }
            }
            // Freezing makes the geometry read-only, so WPF can render it without tracking
            // changes.
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
            // Point markers are added only to non-muted series with at most 40 values.
            if (!s.Muted && s.Values.Count <= 40)
            {
                for (int i = 0; i < s.Values.Count; i++)
                    dc.DrawEllipse(brush, null, new Point(X(i), Y(s.Values[i])), 2.5, 2.5);
            }
        }
    }

    /// <summary>
    /// DefaultIfEmpty stops Max from throwing when every series is empty; the resulting 0 then
    /// becomes an axis top of 1.
    /// </summary>
    private static decimal DrawMax(IReadOnlyList<ChartSeries> series) =>
        ChartDraw.NiceMax(series.SelectMany(s => s.Values).DefaultIfEmpty(0m).Max());
}
