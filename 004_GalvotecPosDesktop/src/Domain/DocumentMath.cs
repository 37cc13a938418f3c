using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Bir belge satırının (ya da belgenin) KDV hariç, KDV ve KDV dahil tutarı.</summary>
public sealed record DocumentLineTotals(decimal Net, decimal Vat, decimal Gross)
{
    public static readonly DocumentLineTotals Zero = new(0m, 0m, 0m);
}

/// <summary>
/// Stok belgesi tutarları, sunucunun satır hesabıyla aynı: birim fiyat 4 haneye yuvarlanır,
/// net = miktar × fiyat (kuruşa yuvarlı), KDV net üzerinden.
/// </summary>
public static class DocumentMath
{
    /// <summary>Alış, tedarikçiye iade ve şubeden gelen transfer fiyatsız kaydedilemez.</summary>
    public static bool RequiresPrice(StockDocumentType type)
        => type is StockDocumentType.Purchase or StockDocumentType.SupplierReturn or StockDocumentType.BranchTransferIn;

    /// <summary>Açılış belgesinde fiyat isteğe bağlıdır (birim maliyet olarak girer).</summary>
    public static bool AllowsPrice(StockDocumentType type) => RequiresPrice(type) || type == StockDocumentType.Opening;

    /// <summary>KDV yalnız faturalı belgelerde (alış ve tedarikçiye iade) girilir.</summary>
    public static bool AllowsVat(StockDocumentType type)
        => type is StockDocumentType.Purchase or StockDocumentType.SupplierReturn;

    /// <summary>A line without a price adds nothing to the totals; a missing VAT rate is 0.</summary>
    public static DocumentLineTotals Line(decimal quantity, decimal? unitPrice, decimal? vatRate)
    {
        if (unitPrice is not { } price) return DocumentLineTotals.Zero;
        var net = Money.Round(quantity * Math.Round(price, 4, MidpointRounding.AwayFromZero));
        var vat = Money.Round(net * (vatRate ?? 0m) / 100m);
        return new DocumentLineTotals(net, vat, net + vat);
    }

    public static DocumentLineTotals Sum(IEnumerable<DocumentLineTotals> lines)
    {
        decimal net = 0m, vat = 0m;
        foreach (var l in lines) { net += l.Net; vat += l.Vat; }
        return new DocumentLineTotals(net, vat, net + vat);
    }
}
