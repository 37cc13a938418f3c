/*
 * Turns the figures in ExecAlertFacts into short Turkish alert messages, each with a key, a
 * severity and the report tab it points to. Compose checks each rule in turn and appends every
 * match to one list, then sorts by severity and keeps at most MaxAlerts. Stock alerts need
 * InventoryEnabled and cost or margin alerts need HasCostAccess. The cancel-rate and loss rules
 * fire only when a previous value exists, the current value rose by at least one point and it also
 * clears an absolute floor.
 */
using System.Globalization;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Ham bileşen verilerini uyarı kurallarından geçiren tek yer: oranlarda
/// önceki döneme göre anlamlı yükselişte tetikler. Uyarılar önem sırasına
/// göre dizilir, en çok MaxAlerts tanesi döner.
/// </summary>
public static class ExecAlertComposer
{
    /// <summary>Şeritte gösterilebilir en çok kaç uyarı (fazlası kesilir, önemli olan önce).</summary>
    public const int MaxAlerts = 5;

    /// <summary>
    /// A fixed Turkish culture makes numbers print with Turkish separators whatever the thread
    /// culture is, e.g. 2.5m with "0.#" becomes "2,5".
    /// </summary>
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static IReadOnlyList<ExecAlertDto> Compose(ExecAlertFacts f)
    {
        var list = new List<ExecAlertDto>();

        // --- Stok / kasa (Critical) ---
        if (f.InventoryEnabled && f.UrgentStockItems > 0)
            list.Add(new ExecAlertDto(
                "stock.urgent", ExecAlertSeverity.Critical,
                $"{f.UrgentStockItems} kalem {StockCoverRules.UrgentDays} gün içinde bitecek; sipariş fişi oluşturun.",
                ExecReportTab.StockCover));
        // The session count and the threshold arrive precomputed in the facts; this rule only
        // reports them, with the threshold formatted by F0.
        if (f.CashOverThresholdSessions > 0)
            list.Add(new ExecAlertDto(
                "cash.threshold", ExecAlertSeverity.Critical,
                $"{f.CashOverThresholdSessions} kasa oturumunda fark eşiği ({F0(f.CashThreshold)} ₺) aşıldı; kasa raporunu inceleyin.",
                ExecReportTab.Cash));
        // Bu ayki toplam kasa açığı.
        if (f.CashShortageThisMonth > 0)
            list.Add(new ExecAlertDto(
                "cash.shortage", ExecAlertSeverity.Warning,
                $"Bu ay toplam kasa açığı {F0(f.CashShortageThisMonth)} ₺" +
                (string.IsNullOrWhiteSpace(f.CashShortageTopUser) ? "." : $" (en çok {f.CashShortageTopUser})."),
                ExecReportTab.Cash));
        if (f.HasCostAccess && f.CostIncreases.Count > 0)
        {
            // Only the first entry is named, so the caller's list order decides which item leads;
            // with three entries the text ends in "(+2 kalem daha)", and with one the suffix is
            // empty.
            var top = f.CostIncreases[0];
            var more = f.CostIncreases.Count > 1 ? $" (+{f.CostIncreases.Count - 1} kalem daha)" : "";
            list.Add(new ExecAlertDto(
                "cost.increase", ExecAlertSeverity.Warning,
                $"{top.Name} alış fiyatı %{top.Percent.ToString("0.#", Tr)} arttı{more}; satış fiyatını gözden geçirin.",
                ExecReportTab.Purchasing));
        }
        if (f.HasCostAccess && f.MarginDrops.Count > 0)
        {
            var top = f.MarginDrops[0];
            var more = f.MarginDrops.Count > 1 ? $" (+{f.MarginDrops.Count - 1} ürün daha)" : "";
            list.Add(new ExecAlertDto(
                "margin.drop", ExecAlertSeverity.Warning,
                $"{top.Name} kâr marjı %{top.After.ToString("0", Tr)}'den %{top.Before.ToString("0", Tr)}'e düştü{more}.",
                ExecReportTab.Products));
        }

        // --- Personel anomali (Warning) ---
        if (f.PreviousCancelRatePercent is { } prevC
            && f.OrderCount >= 20
            && f.CancelRatePercent >= prevC + 1m
            && f.CancelRatePercent >= 2m)                          // anlamlı olmak için mutlak taban da şart
            list.Add(new ExecAlertDto(
                "cancel.rate", ExecAlertSeverity.Warning,
                $"İptal oranı %{prevC.ToString("0.#", Tr)}'den %{f.CancelRatePercent.ToString("0.#", Tr)}'e çıktı; iptal nedenlerine bakın.",
                ExecReportTab.Staff));
        // Needs a rise of at least one point and a value of at least 3%: previous 2.5 with current
        // 3.2 gives no alert, while previous 2.5 with current 3.6 does; unlike the cancel rule,
        // there is no minimum order count.
        if (f.PreviousLossPercent is { } prevL
            && f.LossPercent >= prevL + 1m
            && f.LossPercent >= 3m)                                // mutlak taban
            list.Add(new ExecAlertDto(
                "loss.rate", ExecAlertSeverity.Warning,
                $"İkram, iptal ve indirim cironun %{f.LossPercent.ToString("0.#", Tr)}'ine çıktı (öncesi %{prevL.ToString("0.#", Tr)}).",
                ExecReportTab.Staff));

        // --- Bilgi seviyesi ---
        if (f.InventoryEnabled && f.SoonStockItems > 0)
            list.Add(new ExecAlertDto(
                "stock.soon", ExecAlertSeverity.Info,
                $"{f.SoonStockItems} kalem bir hafta içinde bitecek.",
                ExecReportTab.StockCover));
        // Skipped while any item is urgent, so this alert does not repeat the stock.urgent one; it
        // is Warning though added after an Info alert, so its final place comes from the sort, not
        // from insertion order.
        if (f.InventoryEnabled && f.UrgentStockItems == 0 && f.CriticalStockItems > 0)
            list.Add(new ExecAlertDto(
                "stock.critical", ExecAlertSeverity.Warning,
                $"{f.CriticalStockItems} kalem en az stok seviyesinin altında.",
                ExecReportTab.StockCover));
        if (f.HasCostAccess && !f.HasCostData && f.InventoryEnabled)
            list.Add(new ExecAlertDto(
                "cost.missing", ExecAlertSeverity.Info,
                "Kâr hesabı için ürünlere reçete girin.", ExecReportTab.Products));

        // OrderByDescending is stable, so alerts of equal severity keep the order they were added
        // in before Take drops those beyond MaxAlerts.
        return list
            .OrderByDescending(a => a.Severity)
            .Take(MaxAlerts)
            .ToList();
    }

    /// <summary>
    /// "N0" rounds to whole numbers with Turkish grouping, e.g. 12500.4 gives "12.500".
    /// </summary>
    static string F0(decimal v) => v.ToString("N0", Tr);
}
