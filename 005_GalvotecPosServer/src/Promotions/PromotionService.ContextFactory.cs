using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Environment;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Orders;

namespace Galvotec.Pos.Server.Promotions;

public sealed class PromotionService
{
    public async Task<IReadOnlyCollection<PromotionDto>> ListAsync(bool? returnPromotions, CancellationToken ct)
    {
        await using var db = _dbContextFactory.CreateDbContext();
        var q = db.Promotions.AsNoTracking();
        if (returnPromotions.HasValue)
        {
            q = q.Where(p => p.IsReturnPromotion == returnPromotions.Value);
        }

        var rows = await q
            .OrderByDescending(p => p.ValidFromUtc ?? DateTimeOffset.MinValue)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);

        return rows.Select(p => new PromotionDto(
                p.Id,
                p.Name,
                p.RuleJson,
                p.ValidFromUtc,
                p.ValidToUtc,
                p.IsReturnPromotion,
                p.ReturnMaxDistinctCodesPerDay,
                p.ReturnMaxRedemptionsPerDay,
                p.ReturnCodePrefix,
                p.ReturnExpiryDays))
            .ToArray();
    }

    public async Task<PromotionDto?> UpsertAsync(PromotionDto dto, CancellationToken ct)
    {
        await using var db = _dbContextFactory.CreateDbContext();

        // An unknown id inserts a new promotion. Values passed to the constructor are then
        // overwritten by ApplyDetails, so both paths end in the same state.
        var entity = await db.Promotions.FirstOrDefaultAsync(p => p.Id == dto.Id, ct);
        if (entity is null)
        {
            entity = new Promotion(dto.Name, dto.RuleJson, dto.ValidFromUtc, dto.ValidToUtc);
            db.Promotions.Add(entity);
        }

        entity.ApplyDetails(
            dto.Name,
            dto.RuleJson,
            dto.ValidFromUtc,
            dto.ValidToUtc,
            dto.IsReturnPromotion,
            dto.ReturnMaxDistinctCodesPerDay,
            dto.ReturnMaxRedemptionsPerDay,
            dto.ReturnCodePrefix,
            dto.ReturnExpiryDays);

        await db.SaveChangesAsync(ct);

        return new PromotionDto(
            entity.Id,
            entity.Name,
            entity.RuleJson,
            entity.ValidFromUtc,
            entity.ValidToUtc,
            entity.IsReturnPromotion,
            entity.ReturnMaxDistinctCodesPerDay,
            entity.ReturnMaxRedemptionsPerDay,
            entity.ReturnCodePrefix,
            entity.ReturnExpiryDays);
    }

    public Task<bool> DeleteAsync(Guid id, CancellationToken ct) => DeleteAsync(id, false, ct);

    public async Task<bool> DeleteAsync(Guid id, bool purgeFinalizedIrreversible, CancellationToken ct)
    {
        await using var db = _dbContextFactory.CreateDbContext();
        var entity = await db.Promotions.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (entity is null)
        {
            return false;
        }

        if (purgeFinalizedIrreversible)
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // Payments go first because they point at order items deleted later in the same
            // transaction. Payments tied to an override that has a correction payment are kept.
            // Every other payment on a finalized order, or on an order with any coupon redemption,
            // is removed.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"DELETE p
FROM [dbo].[Payments% ] AS p WITH (HOLDLOCK)
INNER JOIN [dbo].[OrderItems] AS oi ON oi.Id = p.OrderItemId
INNER JOIN [dbo].[Orders] AS o ON o.Id = oi.OrderId
LEFT JOIN [dbo].[OrderPaymentOverrides] AS po ON po.PaymentIntentId = p.Id
WHERE (po.Id IS NULL OR po.CorrectionPaymentIntentId IS NULL)
  AND (
        o.Status = {(int)OrderStatus.Finalized}
        OR EXISTS (
            SELECT 1
            FROM [dbo].[PromotionCouponRedemptions] AS r
            WHERE r.AppliedOrderId = o.Id
        )
      );",
                ct);

            // Order ids are collected once into a table variable so that redemptions, discounts,
            // items and orders are deleted from the same set, children before parents.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"DECLARE @ids TABLE (Id uniqueidentifier PRIMARY KEY);
INSERT INTO @ids (Id)
SELECT o.Id
FROM [dbo].[Orders] AS o
WHERE o.Status = {(int)OrderStatus.Finalized}
   OR EXISTS (
        SELECT 1
        FROM [dbo].[PromotionCouponRedemptions] AS r
        WHERE r.AppliedOrderId = o.Id
      );

DELETE FROM [dbo].[PromotionCouponRedemptions]
WHERE AppliedOrderId IN (SELECT Id FROM @ids);

DELETE FROM [dbo].[OrderDiscounts] WHERE OrderId IN (SELECT Id FROM @ids);
DELETE FROM [dbo].[OrderItems] WHERE OrderId IN (SELECT Id FROM @ids);
DELETE FROM [dbo].[Orders] WHERE Id IN (SELECT Id FROM @ids);

DELETE FROM [dbo].[ShiftSummaries]
WHERE EXISTS (
    SELECT 1
    FROM [dbo].[Registers] AS reg
    WHERE reg.Id = [dbo].[ShiftSummaries].RegisterId
      AND reg.CompanyId IN (SELECT CompanyId FROM [dbo].[CompanyProfiles])
);",
                ct);
            // The purge is committed here. The promotion row is removed afterwards by a separate
            // SaveChangesAsync, so a failure there leaves the purge in place.
            await tx.CommitAsync(ct);
        }

        db.Promotions.Remove(entity);
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<PromotionReportDto> SummaryReportAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var resolvedDayStart = await _funPosOperationalDayService.GetCurrentDayStartAsync(ct);
        var resolvedTo = to ?? resolvedDayStart;
        // With no bounds given, the range runs from 30 days before the current operational day up
        // to and including that day.
        var resolvedFrom = from ?? resolvedTo.AddDays(-30);

        var bestRedemptionByOrder = new System.Collections.Generic.Dictionary<Guid, decimal>(2048);
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            // All non-return redemptions are loaded. Date filtering happens in memory because the
            // day is taken from local time, which the query does not compute.
            var candidates = await db.PromotionCouponRedemptions
                .AsNoTracking()
                .Where(r => r.PromotionCoupon.Kind != PromotionCouponKind.Return)
                .Select(r => new
                {
                    OrderId = r.AppliedOrderId,
                    RedeemedAtUtc = r.RedeemedAtUtc,
                    PersistedAmount = r.DiscountAmount,
                    RuleJson = r.Promotion.RuleJson ?? string.Empty,
                })
                .ToListAsync(ct);

            // A positive persisted amount always wins. Otherwise the top-level "Amount" in the
            // rule JSON is used, rounded to 2 places (12.345 becomes 12.35). Blank, non-object,
            // missing or unparsable JSON yields 0, which the loop skips.
            static decimal DetermineAmount(decimal persistedAmount, string ruleJson)
            {
                var normalized = persistedAmount;
                if (normalized > 0)
                {
                    return normalized;
                }

                // Fallback for older rows: resolve the fixed Amount from the rule JSON, when present.
                if (string.IsNullOrWhiteSpace(ruleJson))
                {
                    return 0m;
                }

                try
                {
                    using var document = JsonDocument.Parse(ruleJson);
                    if (document.RootElement.ValueKind != JsonValueKind.Object
                        || !document.RootElement.TryGetProperty("Amount", out var amountElement)
                        || !amountElement.TryGetDecimal(out var resolved))
                    {
                        return 0m;
                    }

                    return Math.Round(resolved, 2, MidpointRounding.AwayFromZero);
                }
                catch
                {
                    return 0m;
                }
            }

            foreach (var c in candidates)
            {
                var amount = DetermineAmount(c.PersistedAmount, c.RuleJson);
                if (amount <= 0)
                {
                    continue;
                }

                // The day comes from server-local time, so a redemption near midnight can land on
                // a different day than its UTC date. Both range ends are inclusive.
                var redeemedDay = DateOnly.FromDateTime(c.RedeemedAtUtc.LocalDateTime);
                if (redeemedDay < resolvedFrom || redeemedDay > resolvedTo)
                {
                    continue;
                }

                // Only the largest qualifying amount per order is kept. An order redeemed at 5 and
                // 8 contributes 8 once, and counts as one order.
                if (amount > bestRedemptionByOrder.GetValueOrDefault(c.OrderId, 0m))
                {
                    bestRedemptionByOrder[c.OrderId] = amount;
                }
            }
        }

        var totalPromoDiscount = 0m;
        var promoOrderCount = 0;
        var breakdownBuckets = new System.Collections.Generic.Dictionary<int, int>();

        foreach (var amount in bestRedemptionByOrder.Values)
        {
            // Every amount reaching here is positive, so it always falls into bucket 1.
            var decimals = GetDecimalBucket(amount);
            if (!breakdownBuckets.TryGetValue(decimals, out var existingCount))
            {
                existingCount = 0;
            }

            totalPromoDiscount += amount;
            promoOrderCount++;
            breakdownBuckets[decimals] = existingCount + 1;
        }

        // Bucket 0 is always present, so the breakdown is never empty. Its count stays 0 because
        // zero amounts were skipped earlier.
        if (!breakdownBuckets.ContainsKey(0))
        {
            breakdownBuckets[0] = 0;
        }

        var breakdown = breakdownBuckets
            .OrderBy(x => x.Key)
            .Select(x => new PromotionDiscountBreakdownDto(x.Key, x.Value))
            .ToArray();

        // From and To are reported only when at least one order counted. The average is rounded
        // after division: 20.00 over 3 orders gives 6.67.
        return new PromotionReportDto
        {
            From = promoOrderCount > 0 ? resolvedFrom : null,
            To = promoOrderCount > 0 ? resolvedTo : null,
            TotalPromoDiscount = Math.Round(totalPromoDiscount, 2, MidpointRounding.AwayFromZero),
            PromoOrderCount = promoOrderCount,
            AverageDiscountPerPromoOrder = promoOrderCount > 0
                ? Math.Round(totalPromoDiscount / promoOrderCount, 2, MidpointRounding.AwayFromZero)
                : 0m,
            Breakdown = breakdown,
        };
    }

    public async Task<PromotionPreviewCode[]> ListReturnPromotionCodesAsync(
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        Guid? returnPromotionId,
        CancellationToken ct)
    {
        // A reversed range is rejected, while equal bounds are allowed. Either bound alone filters
        // one side only.
        if (toUtc is { } toValue && fromUtc is { } fromValue && toValue < fromValue)
        {
            throw new ArgumentException("Datum kraj mora biti nakon datuma početka.", nameof(toUtc));
        }

        await using var db = _dbContextFactory.CreateDbContext();

        // The grid lists only return coupons that have both daily limits set and are flagged for
        // inclusion. Null is treated as not included.
        var couponQuery = db.PromotionCoupons
            .AsNoTracking()
            .Where(c => c.Kind == PromotionCouponKind.Return)
            .Where(c => c.ReturnMaxDistinctCodesPerDay != null)
            .Where(c => c.ReturnMaxRedemptionsPerDay != null)
            .Where(c => c.ReturnIncludeInGrid == true);

        if (returnPromotionId is { } promotionId)
        {
            couponQuery = couponQuery.Where(c => c.PromotionId == promotionId);
        }

        if (fromUtc is { } fromFilter)
        {
            couponQuery = couponQuery.Where(c => c.IssuedAtUtc >= fromFilter);
        }

        if (toUtc is { } toFilter)
        {
            couponQuery = couponQuery.Where(c => c.IssuedAtUtc <= toFilter);
        }

        var rows = await couponQuery
            .OrderByDescending(c => c.IssuedAtUtc)
            .ThenBy(c => c.Code)
            .Select(c => new PromotionPreviewCode(
                c.Id,
                c.PromotionId,
                c.IssuedAtUtc,
                c.ExpiresAtUtc,
                c.Code,
                c.RedemptionLimit,
                c.ReturnMaxDistinctCodesPerDay,
                c.ReturnMaxRedemptionsPerDay,
                c.ReturnIncludeInGrid == true,
                false,
                c.Redemptions.OrderByDescending(r => r.RedeemedAtUtc).Select(r => r.RedeemedAtUtc).FirstOrDefault()))
            .ToArrayAsync(ct);

        return rows.ToArray();
    }

    public async Task<bool> UpdateReturnPromotionRegistryAsync(ReturnPromotionRegistryUpdateRequestDto request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        await using var db = _dbContextFactory.CreateDbContext();
        // Ids of non-return coupons are silently ignored. The method returns false only when none
        // of the ids match a return coupon.
        var coupons = await db.PromotionCoupons
            .Where(c => request.CouponIds.Contains(c.Id))
            .Where(c => c.Kind == PromotionCouponKind.Return)
            .ToListAsync(ct);

        if (coupons.Count == 0)
        {
            return false;
        }

        foreach (var coupon in coupons)
        {
            coupon.UpdateReturnRegistryLimits(
                request.ReturnMaxDistinctCodesPerDay,
                request.ReturnMaxRedemptionsPerDay,
                request.ReturnIncludeInGrid == true);
        }

        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<int> DeactivateReturnPromotionRegistryAsync(ReturnPromotionDeactivateRequestDto request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty id list returns before any database access.
        if (request.CouponIds.Count == 0)
        {
            return 0;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        var coupons = await db.PromotionCoupons
            .Where(c => request.CouponIds.Contains(c.Id))
            .ToListAsync(ct);

        if (coupons.Count == 0)
        {
            return 0;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        foreach (var coupon in coupons)
        {
            var isExpired = coupon.ExpiresAtUtc.HasValue && coupon.ExpiresAtUtc.Value <= nowUtc;
            var hasLimit = coupon.RedemptionLimit.HasValue && coupon.RedemptionLimit.Value > 0;
            // This check skips only non-return coupons, and the next check skips all of those
            // anyway. Every matched return coupon is marked expired regardless of its dates or
            // redemption count.
            if (coupon.IssuedAtUtc <= nowUtc && (isExpired || (hasLimit && coupon.CurrentRedemptions >= coupon.RedemptionLimit!.Value)) && coupon.Kind != PromotionCouponKind.Return)
            {
                continue;
            }

            if (coupon.Kind != PromotionCouponKind.Return)
            {
                continue;
            }

            coupon.MarkExpired();
        }

        // The result is the number of rows the save wrote, not the number of ids requested.
        // Coupons that MarkExpired leaves unchanged are not counted.
        var affected = await db.SaveChangesAsync(ct);
        return affected;
    }

    public PromotionService(
        IDbContextFactory<PosDbContext> dbContextFactory,
        PromotionQueryBuilder promotionQueryBuilder,
        PromotionReceiptCodeService promotionReceiptCodeService,
        ReturnPurchaseReportQueryService? returnPurchaseReportQueryService = null,
        FunPosOperationalDayService? funPosOperationalDayService = null,
        PromotionPolicyResolver? promotionPolicyResolver = null)
    {
        _ = returnPurchaseReportQueryService;
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _promotionQueryBuilder = promotionQueryBuilder ?? throw new ArgumentNullException(nameof(promotionQueryBuilder));
        _promotionReceiptCodeService = promotionReceiptCodeService
            ?? throw new ArgumentNullException(nameof(promotionReceiptCodeService));
        // Without an injected service, a default one is built on the same context factory, and the
        // policy resolver likewise falls back to a new instance.
        _funPosOperationalDayService = funPosOperationalDayService
            ?? new FunPosOperationalDayService(dbContextFactory);
        _promotionPolicyResolver = promotionPolicyResolver ?? new PromotionPolicyResolver();
    }

    private readonly IDbContextFactory<PosDbContext> _dbContextFactory;
    private readonly PromotionQueryBuilder _promotionQueryBuilder;
    private readonly PromotionReceiptCodeService _promotionReceiptCodeService;
    private readonly FunPosOperationalDayService _funPosOperationalDayService;
    private readonly PromotionPolicyResolver _promotionPolicyResolver;

    /// <summary>
    /// The result is 0 only for exactly zero; any other amount, including a negative one, maps to
    /// 1.
    /// </summary>
    private static int GetDecimalBucket(decimal amount)
    {
        if (amount == 0)
        {
            return 0;
        }

        return 1;
    }
}
