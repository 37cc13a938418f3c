namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Stok raporları sekmeleri.</summary>
public enum StockReportTab
{
    /// <summary>Son 30 gün stok hareketleri.</summary>
    Movements,

    /// <summary>Sayım sapmaları (kimin, ne zaman, ne kadar).</summary>
    Variance,

    /// <summary>Reçeteli ürünlerin tahmini maliyeti (BOM).</summary>
    RecipeCosts,

    /// <summary>Menü ürün karlılığı (fiyat − BOM maliyeti).</summary>
    Profitability,

    /// <summary>Mal girişleri (alış faturaları).</summary>
    Purchases
}
