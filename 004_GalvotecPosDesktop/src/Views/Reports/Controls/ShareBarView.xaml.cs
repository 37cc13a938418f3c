using System.Windows;
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Reports.Controls;

/// <summary>Yatay pay çubuğu kalemi: etiket, değer, gösterilecek değer metni ve isteğe bağlı detay.</summary>
public sealed record ShareBarItem(string Label, decimal Value, string ValueText, string? Detail = null);
