using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Core.Common;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Pure helpers for the Insights extras — per-waiter voids and discounts, top product categories, and the JSON
/// decoration that keeps the shared wire contracts untouched (the extras ride as plain JSON properties).
/// </summary>
public static class InsightsExtras
{
    /// Longest category label accepted.
    public const int MaxCategoryLength = 100;
    /// Cap for the tax breakdown and expiring-items lists.
    public const int MaxExpiringItems = 20;
    /// Most recent rejected-day-close dates attached to one snapshot.
    public const int MaxRejectedDays = 60;
    /// Most recent events (cancellations / returns) attached to one snapshot.
    public const int MaxFiscalCancellations = 50;
    /// Expiring-items window: everything whose SKT is already past or due within these days.
    public const int ExpiryWindowDays = 7;

    /// <summary>
    /// Per-waiter void / comp / discount totals from <paramref name="lines"/> and <paramref name="orders"/>.
    /// Voided lines count against the void approver (else the voiding user); complimentary and discounted lines
    /// count only once their order is closed. Staff-applied discounts exclude the automatic promotion share,
    /// which is credited to the waiter.
    /// </summary>
    public static Dictionary<Guid, InsightsStaffExtra> StaffTotals(
        IEnumerable<InsightsLineFact> lines, IEnumerable<InsightsOrderDiscountFact> orders)
    {
        // Tuple fields start at zero through default, so a user's first Add needs no separate
        // initialisation.
        var acc = new Dictionary<Guid, (decimal VoidedTotal, int VoidedLines, decimal CompTotal, int CompCount, decimal DiscountTotal)>();
        foreach (var l in lines)
        {
            // A voided line is charged only as a void, even when it was also complimentary or
            // discounted, and counts whether or not its order is closed.
            if (l.IsVoided)
                Add(l.VoidApprovedByUserId ?? l.VoidedByUserId ?? Guid.Empty, l.GrossAmount, voidedLines: 1);
            else if (l.OrderClosed)
            {
                // Comp value is the line's discount amount, not its gross, so a fully comped 12.50
                // line adds 12.50 only if DiscountAmount holds it.
                if (l.IsComplimentary)
                    Add(l.CompByUserId ?? l.WaiterUserId, c: l.DiscountAmount, compCount: 1);
                else
                {
                    // Example: DiscountAmount 10, PromotionDiscountAmount 3 credits 7 to the
                    // discounting user and 3 to the waiter; the waiter's total still reaches 10
                    // overall.
                    var discount = l.DiscountAmount - l.PromotionDiscountAmount; // auto-promo isn't staff-driven
                    // A non-zero difference is credited even when negative, which can reduce the
                    // user's total.
                    if (discount != 0) Add(l.DiscountByUserId ?? l.WaiterUserId, discountTotal: discount);
                    if (l.PromotionDiscountAmount != 0) Add(l.WaiterUserId, discountTotal: l.PromotionDiscountAmount);
                }
            }
        }
        // Order-header discounts are added on top of line discounts, and no closed-order check
        // applies here, so the caller decides which orders to pass.
        foreach (var o in orders)
        {
            var discount = o.DiscountAmount - o.PromotionDiscountAmount;
            if (discount != 0) Add(o.DiscountByUserId ?? o.WaiterUserId, discountTotal: discount);
            if (o.PromotionDiscountAmount != 0) Add(o.WaiterUserId, discountTotal: o.PromotionDiscountAmount);
        }
        // Rounding happens once per user after summing, so per-line rounding drift does not build
        // up.
        return acc.ToDictionary(
            kv => kv.Key,
            kv => new InsightsStaffExtra
            {
                VoidedTotal = MoneyMath.Round(kv.Value.VoidedTotal),
                VoidedLineCount = kv.Value.VoidedLines,
                CompTotal = MoneyMath.Round(kv.Value.CompTotal),
                CompCount = kv.Value.CompCount,
                DiscountTotal = MoneyMath.Round(kv.Value.DiscountTotal)
            });

        // Named defaults let each call set only the counters it touches.
        void Add(Guid user,
                 decimal v = 0, int voidedLines = 0,
                 decimal c = 0, int compCount = 0,
                 decimal discountTotal = 0)
        {
            // Lines with no recorded void user, or a waiter id of Guid.Empty, are dropped instead
            // of being pooled under one empty key.
            if (user == Guid.Empty) return;
            // GetValueOrDefault returns an all-zero tuple for a user not yet seen.
            var cur = acc.GetValueOrDefault(user);
            acc[user] = (cur.VoidedTotal + v, cur.VoidedLines + voidedLines,
                         cur.CompTotal + c, cur.CompCount + compCount,
                         cur.DiscountTotal + discountTotal);
        }
    }

    /// <summary>
    /// The client's snapshot body: the standard wire JSON plus an <c>taxBreakdown</c> property (taxed sales by
    /// VAT rate) and the other extras. Cloud-side apps keep deserializing the same JSON and simply
    /// ignore the extras.
    /// </summary>
    public static JsonObject Body(InsightsLiveSnapshot snapshot, InsightsLiveExtras? extras)
    {
        // The cast assumes the snapshot serializes to a JSON object; Body and the decorators then
        // edit this tree in place.
        var node = (JsonObject)JsonSerializer.SerializeToNode(snapshot, PosJson.Options)!;
        if (extras is null) return node;
        // The tax breakdown shares the expiring-items cap, so only its first 20 entries are sent,
        // in the order given.
        if (extras.TaxBreakdown.Count > 0)
            node["taxBreakdown"] = JsonSerializer.SerializeToNode(
                extras.TaxBreakdown.Take(MaxExpiringItems).ToList(), PosJson.Options);
        // Categories and staff extras go onto the existing arrays instead of new properties, so
        // the shared contracts stay unchanged.
        DecorateCategories(node["topProducts"] as JsonArray, extras.TopProductCategories);
        DecorateStaff(node["staff"] as JsonArray, extras.Staff, includeShiftStart: true);

        // Slow / heavy extras ride as plain JSON properties: purchase suggestions, fiscal cancellations and
        // returns, and rejected day-close dates.
        if (extras.Purchasing is { } purchasing)
            node["purchaseRequirements"] = JsonSerializer.SerializeToNode(purchasing, PosJson.Options);
        // Newest first before the cap, so a backlog drops its oldest events, not its latest.
        if (extras.FiscalCancellations is { Count: > 0 } cancellations)
            node["fiscalCancellations"] = JsonSerializer.SerializeToNode(
                cancellations.OrderByDescending(c => c.At).Take(MaxFiscalCancellations).ToList(), PosJson.Options);
        if (extras.FiscalReturns is { Count: > 0 } fiscalReturns)
            node["fiscalReturns"] = JsonSerializer.SerializeToNode(
                fiscalReturns.OrderByDescending(r => r.At).Take(MaxFiscalCancellations).ToList(), PosJson.Options);
        // Distinct before Take keeps a duplicated date from using up two of the 60 slots.
        if (extras.RejectedDayCloses is { Count: > 0 } rejected)
            node["rejectedDayCloses"] = JsonSerializer.SerializeToNode(
                rejected.Distinct().OrderByDescending(d => d).Take(MaxRejectedDays).ToList(), PosJson.Options);
        // Expiring items are attached only when the snapshot carries a lastLiveClose object;
        // otherwise they are silently left out.
        if (extras.ExpiringItems is { } expiring
            && node["lastLiveClose"] is JsonObject liveClose)
        {
            // An empty expiring list still writes an empty array here, unlike the fiscal lists,
            // which are skipped when empty.
            liveClose["expiringItems"] = JsonSerializer.SerializeToNode(
                expiring.Take(MaxExpiringItems).ToList(), PosJson.Options);
        }
        // Register tenures: each open register gets its start time (index aligned).
        if (node["lastLiveClose"] is JsonObject lc && lc["registersOpen"] is JsonArray openRegs)
            for (int i = 0; i < openRegs.Count && i < extras.RegisterOpenedAt.Count; i++)
                if (extras.RegisterOpenedAt[i] is { } started && openRegs[i] is JsonObject reg)
                    reg["startedAt"] = UtcStamp(started);

        // Supplier credit/payment KPIs (posted supplier financial events).
        if (extras.SupplierPayments is { } sp && node["lastLiveClose"] is JsonObject paymentsHolder)
            paymentsHolder["supplierPayments"] = JsonSerializer.SerializeToNode(sp, PosJson.Options);

        return node;
    }

    /// <summary>
    /// The history (day-close) body: the standard wire JSON plus — when extras are available — the day's
    /// product-category mix, the per-cashier void/comp/discount totals and the supplier payment summary.
    /// </summary>
    public static JsonObject Body(Contracts.Insights.InsightsDayClose day, InsightsDayCloseExtras? extras)
    {
        // The same in-place decoration as the live body, but with no shift start, because a closed
        // day has no running shift.
        var node = (JsonObject)JsonSerializer.SerializeToNode(day, PosJson.Options)!;
        if (extras is null) return node;
        DecorateCategories(node["products"] as JsonArray, extras.ProductCategories);
        DecorateStaff(node["staff"] as JsonArray, extras.Staff, includeShiftStart: false);
        if (extras.SupplierPayments is { } sp)
            node["supplierPayments"] = JsonSerializer.SerializeToNode(sp, PosJson.Options);
        return node;
    }

    /// <summary>Adds <c>category</c> to each top-product item that has one (most-sold first, index aligned).</summary>
    private static void DecorateCategories(JsonArray? topProducts, IReadOnlyList<string?> categories)
    {
        if (topProducts is null) return;
        // Index alignment: category i belongs to top product i; surplus entries on either side are
        // ignored.
        for (int i = 0; i < topProducts.Count && i < categories.Count; i++)
        {
            var category = SanitizeCategory(categories[i]);
            if (category is not null && topProducts[i] is JsonObject item)
                item["category"] = category;
        }
    }

    /// <summary>Adds void / comp / discount totals (+ the optional shift start) to each staff item.</summary>
    private static void DecorateStaff(JsonArray? staff, IReadOnlyDictionary<string, InsightsStaffExtra> extras, bool includeShiftStart)
    {
        if (staff is null) return;
        foreach (var node in staff)
        {
            if (node is not JsonObject item) continue;
            // The extras are keyed by the staff line's hashed key (InsightsSnapshotBuilder.HashStaffId).
            // GetValue<string> throws if staffKey is present but not a JSON string.
            var userId = item["staffKey"]?.GetValue<string>();
            if (userId is null) continue;
            // Staff with no recorded extras still get explicit zero totals, so every staff item
            // carries the same properties.
            var extra = extras.GetValueOrDefault(userId) ?? new InsightsStaffExtra();
            item["voidedTotal"] = extra.VoidedTotal;
            item["voidedLineCount"] = extra.VoidedLineCount;
            item["compTotal"] = extra.CompTotal;
            item["compCount"] = extra.CompCount;
            item["discountTotal"] = extra.DiscountTotal;
            if (includeShiftStart && extra.ShiftStartedAt is { } start)
                item["shiftStartedAt"] = UtcStamp(start);
        }
    }

    /// <summary>UTC timestamp with millisecond precision and a literal Z, formatted with the invariant culture.</summary>
    private static string UtcStamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Trims to <see cref="MaxCategoryLength"/>; null/blank yield null.</summary>
    internal static string? SanitizeCategory(string? category)
    {
        // Whitespace-only labels become null, so no empty category property is written.
        if (string.IsNullOrWhiteSpace(category)) return null;
        var trimmed = category.Trim();
        // Example: a 130-character trimmed label keeps its first 100 characters.
        return trimmed.Length <= MaxCategoryLength ? trimmed : trimmed[..MaxCategoryLength];
    }
}
