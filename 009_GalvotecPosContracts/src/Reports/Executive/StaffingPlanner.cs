namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// İş gücü planlama: yoğunluk hücrelerinden önerilen garson/kasiyer sayısı, eksik/fazla personel aralıkları
/// ve en işlek/en sakin zaman dilimleri.
/// Varsayılan kural: bir garson ≤6 dolu masa, bir kasiyer ≤40 sipariş/saat (yönetici değiştirebilir).
/// Slotlar 30 dakikalıktır (slot 0 = 00:00).
/// </summary>
public static class StaffingPlanner
{
    public static readonly StaffingRulesDto DefaultRules = new(MaxTablesPerWaiter: 6, MaxOrdersPerCashierHour: 40, MinWaiters: 1, MinCashiers: 1);

    public static readonly string[] WeekdayNames = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

    public static (int Waiters, int Cashiers) Recommend(double avgOccupiedTables, double ordersPerHour, StaffingRulesDto rules)
    {
        // Zero load gives 0/0 instead of the minimum staff, so empty slots are not reported as
        // covered.
        if (avgOccupiedTables <= 0 && ordersPerHour <= 0) return (0, 0); // veri yok — planlama önerme, 1/1 sahte her şeyi yeşil gösterirdi
        // 1e-9 tolerans: 4.0000…1 gibi kayan nokta sonuçları tam sayılarda fazladan personel üretmesin
        int waiters = Math.Max(rules.MinWaiters, (int)Math.Ceiling(avgOccupiedTables / Math.Max(1, rules.MaxTablesPerWaiter) - 1e-9));
        int cashiers = Math.Max(rules.MinCashiers, (int)Math.Ceiling(ordersPerHour / Math.Max(1, rules.MaxOrdersPerCashierHour) - 1e-9));
        return (waiters, cashiers);
    }

    /// <summary>
    /// Recommended staff is the larger of the two counts, not their sum.
    /// </summary>
    public static int RecommendedStaff(int waiters, int cashiers) => Math.Max(waiters, cashiers);

    /// <summary>
    /// Slot 19 gives "09:30"; slot 48 gives "24:00" and is used as the exclusive end of the last
    /// slot.
    /// </summary>
    public static string SlotLabel(int slot) => $"{slot / 2:00}:{(slot % 2) * 30:00}";

    /// <summary>Önerilen ile çalışan personel farkının aynı yönde sürdüğü ardışık slotları tek aralıkta birleştirir.</summary>
    public static IReadOnlyList<StaffingGapDto> BuildGaps(IReadOnlyList<DensityCellDto> cells, int minMissing = 1)
    {
        var gaps = new List<StaffingGapDto>();
        foreach (var grup in cells.Where(c => c.Samples > 0).GroupBy(c => c.Weekday).OrderBy(g => g.Key))
        {
            var ordered = grup.OrderBy(c => c.Slot).ToList();
            List<DensityCellDto>? run = null;
            foreach (var c in ordered)
            {
                int sign = Math.Sign(c.GapStaff);
                bool flag = Math.Abs(c.GapStaff) >= minMissing;
                // A run grows only with adjacent slots whose gap has the same sign and passes
                // minMissing. Any break flushes the run, and a cell that fails the test starts no
                // new run.
                if (run is not null && flag && Math.Sign(run[0].GapStaff) == sign && c.Slot == run[^1].Slot + 1)
                    run.Add(c);
                else
                {
                    Flush(run, gaps);
                    run = flag ? new List<DensityCellDto> { c } : null;
                }
            }
            Flush(run, gaps);
        }
        // The largest absolute gaps come first, whether shortage or surplus.
        return gaps.OrderByDescending(g => Math.Abs(g.Missing)).ThenBy(g => g.Weekday).ThenBy(g => g.FromSlot).ToList();
    }

    private static void Flush(List<DensityCellDto>? run, List<StaffingGapDto> gaps)
    {
        if (run is null || run.Count == 0) return;
        // With ties, First keeps the earliest slot because OrderByDescending is a stable sort.
        var peak = run.OrderByDescending(c => Math.Abs(c.GapStaff)).First();
        int gap = peak.GapStaff; // aralıktaki hücreler aynı işarette; tepe = en büyük |fark|
        int needed = RecommendedStaff(peak.RecommendedWaiters, peak.RecommendedCashiers);
        // The end slot is exclusive, so a single slot 18 gives 09:00–09:30.
        int from = run[0].Slot, to = run[^1].Slot + 1;
        string gun = WeekdayNames[run[0].Weekday];
        string cumle = gap > 0
            ? $"{gun} {SlotLabel(from)}–{SlotLabel(to)} arası {gap} personel eksik görünüyor (önerilen {needed}, çalışan ort. {peak.ActualStaff:0.#})."
            : $"{gun} {SlotLabel(from)}–{SlotLabel(to)} arası {-gap} personel fazla görünüyor (önerilen {needed}, çalışan ort. {peak.ActualStaff:0.#}).";
        gaps.Add(new StaffingGapDto(run[0].Weekday, from, to, needed, peak.ActualStaff, gap, cumle));
    }

    /// <summary>En işlek/en sakin slotlar: dolu masa, sipariş/saat ve net satışa göre sıralanır.</summary>
    public static (IReadOnlyList<DensitySlotRankDto> Busiest, IReadOnlyList<DensitySlotRankDto> Quietest) Rank(IReadOnlyList<DensityCellDto> cells, int take = 5)
    {
        // Only sampled cells with some activity are ranked, so idle hours do not fill the quietest
        // list.
        var ydu = cells.Where(c => c.Samples > 0 && (c.OrdersPerHour > 0 || c.AvgOccupiedTables > 0)).ToList();
        DensitySlotRankDto Map(DensityCellDto c) => new(c.Weekday, c.Slot, $"{WeekdayNames[c.Weekday]} {SlotLabel(c.Slot)}–{SlotLabel(c.Slot + 1)}", c.AvgOccupiedTables, c.OrdersPerHour, c.NetSales);
        var busiest = ydu.OrderByDescending(c => c.AvgOccupiedTables).ThenByDescending(c => c.OrdersPerHour).ThenByDescending(c => c.NetSales).Take(take).Select(Map).ToList();
        var quietest = ydu.OrderBy(c => c.AvgOccupiedTables).ThenBy(c => c.OrdersPerHour).ThenBy(c => c.NetSales).Take(take).Select(Map).ToList();
        return (busiest, quietest);
    }
}
