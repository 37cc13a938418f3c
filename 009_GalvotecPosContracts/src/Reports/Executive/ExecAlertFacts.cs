namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// ExecAlertComposer'ın ham girdisi; tüm alanlar init-only ve varsayılanlı.
/// </summary>
public sealed record ExecAlertFacts
{
    public bool InventoryEnabled { get; init; }
    /// <summary>
    /// Counts are expected to follow StockCoverRules.Classify, so an item falls into only one of
    /// urgent or soon.
    /// </summary>
    public int UrgentStockItems { get; init; }            // ≤3 gün (StockCoverRules.UrgentDays)
    public int SoonStockItems { get; init; }               // 4–7 gün
    public int CriticalStockItems { get; init; }           // en az stok seviyesinin altında
    /// <summary>Alış fiyatı artan kalemler: ürün adı, yüzde.</summary>
    public IReadOnlyList<(string Name, decimal Percent)> CostIncreases { get; init; } = [];
    /// <summary>Kâr marjı düşen ürünler: ürün adı, önceki marj, bu dönemdeki marj.</summary>
    public IReadOnlyList<(string Name, decimal Before, decimal After)> MarginDrops { get; init; } = [];
    /// <summary>
    /// Percent values are in points, e.g. 2.5 means 2.5%, not 0.025.
    /// </summary>
    public decimal CancelRatePercent { get; init; }
    /// <summary>
    /// Null means there is no prior period, and the cancel-rate alert is then never produced.
    /// </summary>
    public decimal? PreviousCancelRatePercent { get; init; }
    /// <summary>
    /// Cancel-rate alerts need at least 20 orders, so a small sample cannot trigger them.
    /// </summary>
    public int OrderCount { get; init; }
    public decimal LossPercent { get; init; }
    /// <summary>
    /// Null suppresses the loss-rate alert in the same way as the previous cancel rate.
    /// </summary>
    public decimal? PreviousLossPercent { get; init; }
    /// <summary>Bu ayki toplam kasa açığı.</summary>
    public decimal CashShortageThisMonth { get; init; }
    /// <summary>Açığın en yoğun olduğu kullanıcı (varsa) — alarm metninde.</summary>
    public string? CashShortageTopUser { get; init; }
    /// <summary>Fark eşiğini aşan kasa oturumu sayısı.</summary>
    public int CashOverThresholdSessions { get; init; }
    /// <summary>
    /// Used only in the alert text. The session count is expected to be computed against this same
    /// threshold.
    /// </summary>
    public decimal CashThreshold { get; init; }
    /// <summary>Maliyet verisi (reçete) varsa true; yoksa bilgi uyarısı üretilir.</summary>
    public bool HasCostData { get; init; }
    /// <summary>
    /// False hides cost, margin and missing-recipe alerts regardless of the data present.
    /// </summary>
    public bool HasCostAccess { get; init; }
}
