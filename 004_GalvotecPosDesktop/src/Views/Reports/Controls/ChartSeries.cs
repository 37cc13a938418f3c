using System.Collections.Generic;

namespace Galvotec.Pos.Desktop.Views.Reports.Controls;

/// <summary>Çizgi grafikteki tek seri. Values[i] = kategori i;
/// Muted seri soluk ve kesik çizgiyle çizilir.</summary>
public sealed record ChartSeries(string Name, IReadOnlyList<decimal> Values, bool Muted = false);
