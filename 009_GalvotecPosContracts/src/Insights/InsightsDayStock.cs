namespace Galvotec.Pos.Contracts.Insights;

/// <summary>
/// Gün başlangıcından bugüne stok-maliyet özeti: satışlarla harcanan, ikram / fire
/// ile çıkan, alımla girilen malın tutarları ve dönem sonu stok değeri.
/// </summary>
public sealed record InsightsDayStock
{
    /// <summary>Satılan malın gider tutarı.</summary>
    public decimal SalesCost { get; init; }

    /// <summary>İkram ile çıkan mallar.</summary>
    public decimal CompCost { get; init; }

    /// <summary>Fire ile çıkan mallar.</summary>
    public decimal WasteCost { get; init; }

    /// <summary>Alımla girilen malın değeri.</summary>
    public decimal PurchasesNet { get; init; }

    /// <summary>Dönem sonu stok değeri.</summary>
    public decimal ClosingStockValue { get; init; }

    /// <summary>Kritik kalem sayısı.</summary>
    public int CriticalItemCount { get; init; }
}
