using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Promotions pipeline hook. SaveChangesAsync calls the registered
/// <see cref="IPosSaveHook"/> instances, and this hook evaluates the rule set
/// and recomputes the promotion fields of added or modified editable orders.
/// It does not decide which orders changed: EF already did, via change
/// tracking; the hook reasons on the tracked <see cref="Order"/> graph.
/// <para>For orders transitioning to Closed it confirms redeemed coupons and
/// records the applied promotions; on transition to Cancelled it releases any
/// redeemed coupon.</para>
/// </summary>
public sealed class PromotionSaveHook : IPosSaveHook
{
    // Upper bound of evaluate → adjust gift lines → re-evaluate passes.
    private const int MaxPasses = 3;

    private readonly IServiceProvider _services;
    private bool _inside;

    public PromotionSaveHook(IServiceProvider services)
    {
        _services = services;
    }

    public async Task BeforeSaveAsync(PosDbContext db, CancellationToken ct)
    {
        // Re-entry guard: evaluation and coupon finalization touch tracked entities inside the
        // same save, and a nested save on this instance must not run the hook again.
        if (_inside)
        {
            return;
        }

        // Orders tracked in this save: new orders and modified ones. Other
        // tracked states (unchanged, deleted) are not the hook's business.
        var tracked = db.ChangeTracker
            .Entries<Order>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .ToList();
        if (tracked.Count == 0)
        {
            return;
        }

        // Set before any awaited work and always cleared in finally, so an exception or
        // cancellation cannot leave the hook permanently disabled.
        _inside = true;
        try
        {
            var clock = _services.GetRequiredService<BusinessClock>();
            var logger = _services.GetRequiredService<ILogger<PromotionSaveHook>>();
            var now = clock.Now;
            ServerLicense? license = null;

            foreach (var entry in tracked)
            {
                var order = entry.Entity;
                // Added orders have no original status, so null makes a new order created directly
                // as Closed or Cancelled count as a transition.
                var original = entry.State == EntityState.Modified
                    ? (OrderStatus?)entry.Property(nameof(Order.Status)).OriginalValue
                    : null;

                // ---- Status transitions: coupon finalization.
                if (order.Status == OrderStatus.Closed && original != OrderStatus.Closed)
                {
                    // Runs before the editable check, so closed or cancelled orders are finalized
                    // even though they are never repriced.
                    await ConfirmRedemptionsAsync(db, order, now, ct);
                }

                if (order.Status == OrderStatus.Cancelled && original != OrderStatus.Cancelled)
                {
                    await ReleaseRedemptionsAsync(db, order, now, ct);
                }

                // ---- Editable-order repricing. Without the license module the
                // promotion fields stay as they are; frozen orders are never
                // rewritten.
                if (!order.IsEditable || order.PromotionsFrozen)
                {
                    continue;
                }
                // Resolved lazily and once per save, only when an order actually reaches
                // repricing.
                license ??= _services.GetRequiredService<ServerLicense>();
                if (!license.Has(LicenseModule.Promotions))
                {
                    continue;
                }

                // A failing evaluation never blocks the save.
                try
                {
                    await EvaluateAsync(db, order, now, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "Promotion evaluation failed for order {OrderNo}", order.OrderNo);
                }
            }
        }
        finally
        {
            _inside = false;
        }
    }

    /// <summary>
    /// Evaluates the rule set against the order, voids promotion gift lines
    /// that are no longer covered, adds suggested gift lines and applies the
    /// resulting promotion fields.
    /// </summary>
    public async Task<PromotionEvaluation> EvaluateAsync(PosDbContext db, Order order, DateTimeOffset now, CancellationToken ct)
    {
        var cache = _services.GetRequiredService<PromotionRuleCache>();
        var set = await cache.GetAsync(db, ct);
        var evaluation = PromotionEvaluation.Empty;

        // No rules: unsent gift lines are voided, and stale promotion fields cleared only when
        // there are any.
        if (set.Rules.Count == 0)
        {
            foreach (var line in order.ActiveLines
                .Where(l => l is not null && l.AddedByPromotion && !l.IsSent && !l.IsSettled)
                .ToList())
            {
                order.VoidLine(line.Id, "Promotion no longer applies", SystemOperator(now));
            }
            // Avoids marking an order modified when it already has no promotion data.
            if (order.PromotionTotal > 0m || order.AppliedPromotionsJson != null)
            {
                order.ApplyPromotions(evaluation, now);
            }
            return evaluation;
        }

        var system = SystemOperator(now);

        // Evaluate → adjust gift lines → re-evaluate, bounded. Gift lines are
        // only added on the first pass.
        var pass = 0;
        while (pass < MaxPasses)
        {
            // The context is rebuilt on every pass because voided or added gift lines change the
            // active lines and therefore the category map and totals the rules see.
            var context = await BuildContextAsync(db, cache, set, order, now, ct);
            evaluation = PromotionEngine.Evaluate(set.Rules, context, set.Options);

            var changedLines = false;

            // Promotion gift lines that are no longer fully covered by a gift
            // quantity are voided (only while not sent and not settled).
            var giftCounter = evaluation.Lines.ToDictionary(l => l.LineId, l => l.GiftQuantity);
            foreach (var line in order.ActiveLines
                .Where(l => l is not null && l.AddedByPromotion && !l.IsSent && !l.IsSettled)
                .ToList())
            {
                // A missing entry counts as zero gift quantity, so a promotion line the evaluation
                // no longer mentions is voided. Example: line quantity 2, gift quantity 1 →
                // voided.
                if (giftCounter.GetValueOrDefault(line.Id) < line.Quantity)
                {
                    order.VoidLine(line.Id, "Promotion no longer applies", system);
                    changedLines = true;
                }
            }

            // Suggestions are only added when nothing was voided on the first pass; later passes
            // only void, so added gift lines cannot trigger new additions and the loop settles
            // within MaxPasses.
            if (!changedLines && pass == 0)
            {
                foreach (var suggestion in evaluation.GiftSuggestions)
                {
                    var draft = await BuildGiftDraftAsync(db, suggestion.ProductId, suggestion.Quantity, ct);
                    if (draft is not null)
                    {
                        order.AddPromotionGiftLine(draft, system);
                        changedLines = true;
                    }
                }
            }

            if (!changedLines)
            {
                break;
            }

            pass++;
        }

        // When the loop stops at MaxPasses the last evaluation is applied even though lines
        // changed after it was computed.
        order.ApplyPromotions(evaluation, now);
        return evaluation;
    }

    /// <summary>
    /// Builds the evaluation context: product→category map for active lines,
    /// per-rule daily usage, per-staff usage, per-customer previous order
    /// count and membership are loaded only when the loaded rule set actually
    /// needs them.
    /// </summary>
    public static async Task<PromotionContext> BuildContextAsync(
        PosDbContext db,
        PromotionRuleCache cache,
        PromotionRuleSet set,
        Order order,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var categories = await cache.CategoriesAsync(db, order.ActiveLines.Select(l => l.ProductId), ct);
        var context = PromotionContextBuilder.ForOrder(order, categories, now) with { BranchCode = set.BranchCode };

        if (set.NeedsDailyUsage)
        {
            // Daily rule usage is counted against the order's business day.
            var usage = new Dictionary<Guid, int>();
            foreach (var rule in set.Rules.Where(r => r.MaxUsesPerDay is not null))
            {
                // The rule id is passed as a query parameter; the count matches closed orders
                // whose applied promotions JSON contains that id text.
                var token = rule.Id.ToString(); // parametreli — enterpolasyon SQL dizesi DEĞİL
                usage[rule.Id] = await db.Orders.AsNoTracking().CountAsync(o =>
                    o.BusinessDate == order.BusinessDate
                        && o.Status == OrderStatus.Closed
                        && o.Id != order.Id
                        && o.AppliedPromotionsJson != null
                        && o.AppliedPromotionsJson.Contains(token), ct);
            }
            context = context with { UsesToday = usage };
        }

        if (order.StaffDiscountUserId is { } staff)
        {
            if (set.NeedsStaffUsage)
            {
                var staffRules = set.Rules
                    .Where(r => r.RequiresStaff)
                    .Select(r => r.Id)
                    .ToHashSet();
                var applied = (await db.Orders.AsNoTracking()
                        .Where(o => o.BusinessDate == order.BusinessDate
                            && o.Status == OrderStatus.Closed
                            && o.Id != order.Id
                            && o.StaffDiscountUserId == staff)
                        .Select(o => o.AppliedPromotionsJson)
                        .ToListAsync(ct))
                    .Select(PromotionJson.ReadApplied)
                    .ToList();
                context = context with
                {
                    StaffUsesToday = applied.Count(a => a.Any(x => staffRules.Contains(x.PromotionId))),
                    StaffUsedAmountToday = applied
                        .SelectMany(a => a)
                        .Where(x => staffRules.Contains(x.PromotionId))
                        .Sum(x => x.Amount)
                };
            }
        }

        if (order.CustomerId is { } customer)
        {
            if (set.NeedsCustomerHistory)
            {
                context = context with
                {
                    CustomerPreviousOrders = await db.Orders.AsNoTracking()
                        .CountAsync(o => o.CustomerId == customer
                            && o.Status == OrderStatus.Closed
                            && o.Id != order.Id, ct)
                };
            }
        }

        // Member probe: an earned loyalty transaction on this order marks the
        // customer as a loyalty member.
        if (!context.IsLoyaltyMember && set.NeedsMember)
        {
            context = context with
            {
                IsLoyaltyMember = await db.LoyaltyTransactions.AsNoTracking()
                    .AnyAsync(t => t.OrderId == order.Id && t.Kind == LoyaltyTransactionKind.Earn && t.Status == LoyaltyTransactionStatus.Paid, ct)
            };
        }

        return context;
    }

    private static async Task<Galvotec.Pos.Core.Orders.OrderLineDraft?> BuildGiftDraftAsync(
        PosDbContext db, Guid productId, int quantity, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Include(p => p.ModifierGroups)
            .AsSplitQuery()
            .FirstOrDefaultAsync(p => p.Id == productId && p.IsActive, ct);
        // Open-price products cannot be given as a gift line because no price can be derived;
        // inactive or missing products yield no line.
        if (product is null || product.IsOpenPrice)
        {
            return null;
        }
        var category = await db.Categories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == product.CategoryId, ct);
        var vat = await db.TaxRates.AsNoTracking()
            .Where(t => t.Id == product.TaxRateId)
            .Select(t => t.RatePercent)
            .FirstOrDefaultAsync(ct);
        var groupIds = product.ModifierGroups.Select(g => g.ModifierGroupId).ToList();
        var groups = await db.ModifierGroups.AsNoTracking()
            .Include(g => g.Modifiers)
            .Where(g => groupIds.Contains(g.Id))
            .ToListAsync(ct);
        try
        {
            // Build failures from domain rules drop the suggestion instead of failing the whole
            // evaluation.
            return Galvotec.Pos.Core.Menu.LineBuilder.Build(product, category!, vat, quantity, null, null, groups, SystemNoteTag.Value, null, null, null);
        }
        catch (DomainException)
        {
            return null;
        }
    }

    /// <summary>Note written on the gift lines the hook adds.</summary>
    private static class SystemNoteTag
    {
        public const string Value = "Kampanya hediyesi";
    }

    /// <summary>Operator context used for the hook's own line changes.</summary>
    private static OpContext SystemOperator(DateTimeOffset now)
    {
        // Empty user id and the single OrderCreate permission identify hook-made line changes as
        // system actions.
        return new OpContext(Guid.Empty, "system", [Permission.OrderCreate], now, null, null, null, null, 0m);
    }

    /// <summary>
    /// On close: records the applied promotions as a security event and
    /// confirms the order's reserved coupon redemptions.
    /// </summary>
    private static async Task ConfirmRedemptionsAsync(PosDbContext db, Order order, DateTimeOffset now, CancellationToken ct)
    {
        var applied = order.AppliedPromotions;
        // The audit event is written only when promotions were applied; coupon confirmation below
        // is independent of it.
        if (applied.Count > 0)
        {
            db.AddSecurityEvent("PromotionsApplied", "Order", order.Id.ToString(), new
            {
                order.OrderNo,
                order.PromotionTotal,
                order.CouponCode,
                order.StaffDiscountUserName,
                Promotions = applied.Select(a => new
                {
                    a.PromotionId,
                    a.Name,
                    a.Amount,
                    Level = a.Level.ToString()
                })
            });
        }

        if (order.CouponCode is null)
        {
            return;
        }
        // Only Reserved redemptions are confirmed; already confirmed or released ones are left
        // untouched, so a repeated close does nothing.
        var redemptions = await db.Set<PromotionCouponRedemption>()
            .Where(r => r.OrderId == order.Id && r.Status == CouponRedemptionStatus.Reserved)
            .ToListAsync(ct);
        foreach (var redemption in redemptions)
        {
            redemption.Confirm(now);
        }
    }

    /// <summary>
    /// Cancellation releases the order's coupon redemptions that are not yet
    /// released and gives the use back to the coupon; it never deletes the
    /// coupon itself.
    /// </summary>
    private static async Task ReleaseRedemptionsAsync(PosDbContext db, Order order, DateTimeOffset now, CancellationToken ct)
    {
        if (order.CouponCode is null)
        {
            return;
        }
        // Both reserved and confirmed redemptions are released, so cancelling a closed order also
        // returns its coupon use.
        var redemptions = await db.Set<PromotionCouponRedemption>()
            .Where(r => r.OrderId == order.Id && r.Status != CouponRedemptionStatus.Released)
            .ToListAsync(ct);
        foreach (var redemption in redemptions)
        {
            redemption.Release(now);
            // The coupon is read through the tracked set so ReleaseUse is saved in the same
            // SaveChanges; a missing coupon is skipped.
            var coupon = await db.Set<PromotionCoupon>().FirstOrDefaultAsync(c => c.Id == redemption.CouponId, ct);
            coupon?.ReleaseUse();
        }
    }
}
