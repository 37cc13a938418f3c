/*
 * Holds one line of a stock count document for display. The four nullable quantities raise change
 * notifications for the formatted text properties that depend on them, so bound views refresh when
 * they change. Apply copies a server line into the row and computes the difference and its value
 * locally when the server omits them.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Bir fiş satırı. Sistem miktarı bilinmiyorsa `SystemText` "—" gösterir.
/// </summary>
public sealed partial class CountRow : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SystemText))]
    private decimal? _system;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountedText), nameof(IsCounted))]
    private decimal? _counted;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifferenceText), nameof(Sign))]
    private decimal? _difference;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValueText))]
    private decimal? _differenceValue;

    [ObservableProperty] private string? _enteredText;

    public CountRow(StockItemDto item) => Item = item;

    public StockItemDto Item { get; }
    public string Name => Item.Name;
    public string Code => Item.Code;
    public string UnitLabel => StockUnits.Label(Item.Unit);
    public decimal UnitCost { get; private set; }

    public string SystemText => System is { } s ? StockUnits.FormatQuantity(s) : "—";
    public string CountedText => Counted is { } c ? StockUnits.FormatQuantity(c) : "—";
    public bool IsCounted => Counted is not null;
    /// <summary>
    /// Only positive differences get an added "+"; zero and negative values get no prefix.
    /// </summary>
    public string DifferenceText => Difference is { } d ? (d > 0 ? "+" : "") + StockUnits.FormatQuantity(d) : "—";
    public string ValueText => DifferenceValue is { } v ? (v > 0 ? "+" : "") + Money.Format(v, "TRY") : "—";

    /// <summary>Fark sıfırdan büyükse artı, küçükse eksi; boşsa sıfır.</summary>
    public int Sign => Difference is { } d ? Math.Sign(d) : 0;

    /// <summary>Server'ın döndürdüğü satırı yansıtır; fark ve tutar gelmezse yerelde hesaplanır.</summary>
    internal void Apply(StockDocumentLineDto l)
    {
        System = l.SystemQuantity;
        Counted = l.CountedQuantity;
        // With no server difference, a counted row computes one against the system quantity,
        // treating a missing system quantity as 0; an uncounted row stays null.
        Difference = l.Difference ?? (l.CountedQuantity is { } c ? CountMath.Difference(c, l.SystemQuantity ?? 0m) : null);
        UnitCost = l.UnitCost;
        DifferenceValue = l.DifferenceValue ?? (Difference is { } d ? CountMath.Value(d, l.UnitCost) : null);
        // Text is kept only when the line was entered in a unit whose label differs from the
        // item's own unit label.
        EnteredText = l.UnitLabel == StockUnits.Label(Item.Unit) ? null : $"{StockUnits.FormatQuantity(l.EnteredQuantity)} {l.UnitLabel}";
    }
}
