using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Stok miktar/maliyet matematiği — ondalık yuvarlama tek noktada.</summary>
public static class StockMath
{
    /// <summary>Miktar ölçeği (0,0001 hassasiyet).</summary>
    public const int QuantityDecimals = 4;
    /// <summary>Birim maliyet ölçeği.</summary>
    public const int UnitCostDecimals = 6;
    /// <summary>Toplam tutar ölçeği.</summary>
    public const int ValueDecimals = 4;

    public static decimal Qty(decimal value) => Math.Round(value, QuantityDecimals, MidpointRounding.AwayFromZero);
    public static decimal Cost(decimal value) => Math.Round(value, UnitCostDecimals, MidpointRounding.AwayFromZero);
    public static decimal Value(decimal value) => Math.Round(value, ValueDecimals, MidpointRounding.AwayFromZero);

    /// <summary>Birim etiketi.</summary>
    public static string Symbol(StockUnit unit) => unit switch
    {
        StockUnit.Gram => "g",
        StockUnit.Kilogram => "kg",
        StockUnit.Milliliter => "ml",
        StockUnit.Liter => "lt",
        StockUnit.Piece => "adet",
        StockUnit.Portion => "porsiyon",
        _ => unit.ToString(),
    };

    public static StockDimension Dimension(StockUnit unit) => unit switch
    {
        StockUnit.Gram or StockUnit.Kilogram => StockDimension.Mass,
        StockUnit.Milliliter or StockUnit.Liter => StockDimension.Volume,
        StockUnit.Piece => StockDimension.Count,
        StockUnit.Portion => StockDimension.Portion,
        _ => throw new DomainException("validation_failed"),
    };

    /// <summary>Boyut içindeki taban birim çarpanı (kg/lt = 1000 g/ml).</summary>
    public static decimal BaseFactor(StockUnit unit) => unit switch
    {
        StockUnit.Kilogram or StockUnit.Liter => 1000m,
        StockUnit.Gram or StockUnit.Milliliter or StockUnit.Piece or StockUnit.Portion => 1m,
        _ => throw new DomainException("validation_failed"),
    };

    /// <summary>Aynı boyuttaki iki birim arasında çevirir.</summary>
    /// <param name="result">Çevrilmiş miktar (yuvarlanmamış).</param>
    /// <returns>Başarılıysa true; birim tanımsızsa ya da boyutlar uyuşmazsa false.</returns>
    public static bool TryConvert(decimal quantity, StockUnit from, StockUnit to, out decimal result)
    {
        result = 0m;
        if (!Enum.IsDefined(from) || !Enum.IsDefined(to)) return false;
        if (from == to) { result = quantity; return true; }
        if (Dimension(from) != Dimension(to)) return false;
        // Multiply first, then divide. 2.5 kg → g: 2.5 × 1000 / 1 = 2500. 750 ml → lt: 750 × 1 /
        // 1000 = 0.75.
        result = quantity * BaseFactor(from) / BaseFactor(to);
        return true;
    }

    /// <summary>Alım sonrası yeni ortalama birim maliyet: (mevcut × ort + gelen × maliyet) / toplam.</summary>
    /// <example>onHand=10 kg × 2/kg + 5 kg × 4/kg = (20 + 20) / 15 = 2,67/kg.</example>
    public static decimal NextAverageCost(decimal onHand, decimal averageCost,
        decimal inQuantity, decimal inUnitCost)
    {
        // Zero or negative receipts leave the average as it is. Example: onHand=0 with 5 received
        // at 4 gives 4, the plain receipt cost.
        if (inQuantity <= 0m) return averageCost;
        if (inUnitCost < 0m) throw new DomainException("price_invalid");
        if (onHand <= 0m) return Cost(inUnitCost); // mevcut yoksa yalın son tedarik maliyeti
        return Cost((onHand * averageCost + inQuantity * inUnitCost) / (onHand + inQuantity));
    }

    /// <summary>Reçete bileşeni brüt miktarı: <c>net / (1 − fire%/100)</c>, %95 tavan.</summary>
    /// <example>%10 firede net 9 → brüt 10.</example>
    public static decimal GrossForWaste(decimal netQuantity, decimal wastePercent)
    {
        if (wastePercent < 0m || wastePercent > RecipeLimits.MaxWastePercent)
            throw new DomainException("stock_waste_percent_invalid");
        // The 95 percent cap keeps the divisor at or above 0.05, so the gross amount is at most 20
        // times the net.
        return wastePercent == 0m
            ? netQuantity
            : netQuantity / (1m - wastePercent / 100m);
    }
}

/// <summary>Reçete fire sınırları.</summary>
public static class RecipeLimits
{
    public const decimal MaxWastePercent = 95m;
}
