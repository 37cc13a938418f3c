using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

// Kurulum Sihirbazı — açılış stoğu satırı: paket ve birim miktarı ile birim
// maliyeti girilir; toplam stok tabandaki birime çevrilir.
public sealed partial class SetupOpeningRow : ObservableObject
{
    public SetupOpeningRow(StockItemDto item)
    {
        Item = item;
        // Paket: tanımlı alış paketi, yoksa büyüğe çevirenlerin ilki.
        Pack = item.Conversions.FirstOrDefault(c => c.Id == item.DefaultPurchaseConversionId)
            ?? item.Conversions.FirstOrDefault(c => c.Factor > 1m);
        Units = StockUnits.OptionsFor(item.Unit, null);
        // This relies on OptionsFor returning at least one option; the first one is the default
        // unit.
        _unit = Units[0];
        // Birim maliyeti: son alış, yoksa ortalama maliyet — kullanıcı düzeltir.
        var cost = item.LastPurchaseCost > 0m ? item.LastPurchaseCost : item.AverageCost;
        // The cost is shown in Turkish number format so it parses back through Money; if there is
        // no cost, the field stays empty.
        _unitCost = cost > 0m ? cost.ToString("0.####", Money.Turkish) : string.Empty;
    }

    public StockItemDto Item { get; }
    public string Name => Item.Name;
    public string? Group => Item.Group;

    public StockItemConversionDto? Pack { get; }
    public bool HasPack => Pack is not null;
    public string? PackLabel => Pack?.Name;

    // Satırda seçilebilen birimler.
    public IReadOnlyList<UnitOption> Units { get; }
    public bool HasUnitChoice => Units.Count > 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]  // birim değişince toplam satırı da tazelensin
    private UnitOption _unit;

    public string UnitLabel => StockUnits.Label(Item.Unit);
    public string CostUnitText => "₺/" + UnitLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private string _packQuantity = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private string _quantity = string.Empty;

    [ObservableProperty]
    private string _unitCost;

    public bool IsFilled =>
        !string.IsNullOrWhiteSpace(PackQuantity) || !string.IsNullOrWhiteSpace(Quantity);

    // Toplam stok miktarı stok birimiyle: paket + seçilen birim.
    public decimal? TotalStock
    {
        get
        {
            var pack = 0m;
            // A negative or unparsable pack entry makes the whole total null, not just the pack
            // part.
            if (!string.IsNullOrWhiteSpace(PackQuantity) &&
                (!Money.TryParse(PackQuantity, out pack) || pack < 0m)) return null;
            var raw = 0m;
            if (!string.IsNullOrWhiteSpace(Quantity) &&
                (!Money.TryParse(Quantity, out raw) || raw < 0m)) return null;
            // Each part is 0 when left blank. The pack part is 0 when the item has no pack, so
            // pack entries count only when a pack exists. Example: 2 packs of factor 12 plus 3
            // units of factor 1 gives 27.
            var total = StockUnits.RoundQuantity(pack * (Pack?.Factor ?? 0m) + raw * Unit.FactorToStock);
            // A zero total, as well as an invalid or negative entry, gives null, so the row
            // carries no stock.
            return total > 0m ? total : null;
        }
    }

    public decimal? CostValue
    {
        get
        {
            // A blank cost counts as 0, while an unparsable or negative cost gives null, so a
            // caller can tell an empty entry from a bad one.
            if (string.IsNullOrWhiteSpace(UnitCost)) return 0m;
            return Money.TryParse(UnitCost, out var d) && d >= 0m ? d : null;
        }
    }

    // Küçük toplam: paket var ya da çevrimli birim seçildiyse.
    public string? TotalText =>
        IsFilled && TotalStock is { } total && (HasPack || Unit.FactorToStock != 1m)
            ? $"= {StockUnits.FormatQuantity(total, Item.Unit)}"
            : null;
}
