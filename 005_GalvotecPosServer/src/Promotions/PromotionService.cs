/*
 * Manages promotion definitions and the promotions attached to single orders. Definition changes
 * check the manage permission, save, and then invalidate the rule cache so later evaluations read
 * the new rules. Order actions run through MutateAsync with a permission per action, each passing
 * a lambda that changes the order. Setting or removing a coupon holds an order lease, works inside
 * a database transaction that moves reserved coupon uses and re-evaluates promotions through the
 * save hook, and broadcasts a discount change only after the commit. Order actions answer with the
 * order's promotion view.
 */
using System.Globalization;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService(
    PosDbContext db,
    OpContextFactory contexts,
    BusinessClock clock,
    PromotionRuleCache cache,
    FiscalJobRunner jobs,
    PosEventPublisher events,
    IServiceProvider services)
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    public const string CentralVersionKey = "promotions.central-version";

    /// <summary>
    /// These sets are resolved from the shared context on each access, so every read and write here
    /// shares one change tracker and joins any open transaction.
    /// </summary>
    private DbSet<Promotion> Promotions => db.Set<Promotion>();
    private DbSet<PromotionCoupon> Coupons => db.Set<PromotionCoupon>();
    private DbSet<PromotionCouponRedemption> Redemptions => db.Set<PromotionCouponRedemption>();

    public IReadOnlyList<PromotionTemplateDto> Templates() => PromotionTemplates.All;

    public async Task<PromotionDto> CreateAsync(PromotionDefinitionDto request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        // The rule is mapped with an empty id, because the promotion does not exist yet.
        var promotion = Promotion.Create(PromotionMapping.ToRule(request, default), ctx);
        Promotions.Add(promotion);
        await db.SaveChangesAsync(ct);
        // Invalidation follows the save, so a cache reload cannot pick up the rules from before
        // the change.
        cache.Invalidate();
        return await ToDtoAsync(promotion, ct);
    }

    public async Task<PromotionDto> UpdateAsync(Guid id, PromotionDefinitionDto request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        // The promotion is loaded tracked so the changes made by Update are written by the save;
        // an unknown id throws not found before anything changes.
        Promotion promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound(id);
        // Here the rule is mapped with the existing id, unlike in CreateAsync.
        promotion.Update(PromotionMapping.ToRule(request, id), ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await ToDtoAsync(promotion, ct);
    }

    public async Task<PromotionDto> SetActiveAsync(Guid id, bool active, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        Promotion promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound(id);
        promotion.SetActive(active, ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await ToDtoAsync(promotion, ct);
    }

    public async Task ArchiveAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        Promotion promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound(id);
        // Archiving also invalidates the cache but, unlike the other definition changes, returns
        // no view.
        promotion.Archive(ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
    }

    /// <summary>
    /// Quotes a value for a semicolon-separated file. Null gives an empty field, a value holding a
    /// semicolon or quote is wrapped in quotes with inner quotes doubled, and other values pass
    /// through unchanged. Example: a;b becomes "a;b", and say "hi" becomes "say ""hi""".
    /// </summary>
    internal static string Csv(string? value)
    {
        if (value is null) return "";
        return value.Contains(';') || value.Contains('"')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    private static CouponDto ToCouponDto(PromotionCoupon c) => new(
        c.Id,
        c.PromotionId,
        c.Code,
        c.MaxUses,
        c.UsedCount,
        c.RemainingUses,
        c.ValidFrom,
        c.ValidTo,
        c.IsActive,
        c.BatchLabel,
        c.CreatedAt);

    public async Task<OrderPromotionsDto> GetOrderAsync(Guid orderId, CancellationToken ct)
    {
        // A read-only view: no permission context, lease or transaction is taken.
        Order order = await LoadOrderAsync(orderId, false, ct);
        return await BuildOrderPromotionsAsync(order, false, ct);
    }

    public async Task<OrderPromotionsDto> SetCouponAsync(Guid orderId, OrderCouponRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsApply, ct: ct);
        // The lease from the fiscal job runner is held until the method returns, so the coupon
        // change and its broadcast run under it.
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);
        Order order = await LoadOrderAsync(orderId, true, ct);
        // Validation runs before the transaction opens, so a refused code costs no database
        // transaction.
        var resolved = await ValidateCouponAsync(request.Code, ct);
        // An unusable code leaves the order untouched and is refused with the validation's reason.
        if (!resolved.Valid)
            throw new DomainException(ErrorCodes.PromotionCouponInvalid, resolved.Reason ?? resolved.Code);
        // The validated code is read back as a tracked entity so that Use and the new redemption
        // are saved; FirstAsync throws if the row is gone.
        PromotionCoupon coupon = await Coupons.FirstAsync(c => c.Code == resolved.Code, ct);
        // Release, new reservation and re-evaluation commit together; if any step throws, the
        // transaction is disposed without commit and none of them stay.
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        // A coupon replaced on the order gives its use back; the new one reserves a use until the
        // order closes (confirmed) or is cancelled (released) in the save hook.
        await ReleaseCouponReservationsAsync(order, ctx.Now, ct);
        order.SetCoupon(coupon.Code, coupon.PromotionId, ctx);
        // Reserving after the release keeps the count steady when the same code is applied again:
        // a coupon used 3 times that is already on the order drops to 2 on release and returns to
        // 3 here.
        coupon.Use();
        Redemptions.Add(new PromotionCouponRedemption(coupon, order.Id, order.OrderNo, order.BusinessDate, ctx.Now));
        // Evaluation runs before the save so the new discounts are written in the same commit as
        // the coupon.
        await RecalculateAsync(order, ctx.Now, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Broadcasting after the commit means listeners never see totals that could still be
        // rolled back.
        await BroadcastAsync(order, ctx);
        return await BuildOrderPromotionsAsync(order, true, ct);
    }

    public async Task<OrderPromotionsDto> RemoveCouponAsync(Guid orderId, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsApply, ct: ct);
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);
        Order order = await LoadOrderAsync(orderId, true, ct);
        // With no coupon on the order there is nothing to release, so no transaction, save or
        // broadcast happens.
        if (order.CouponCode is null)
            return await BuildOrderPromotionsAsync(order, true, ct);
        // The block scope disposes the transaction before the broadcast.
        await using (IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct))
        {
            await ReleaseCouponReservationsAsync(order, ctx.Now, ct);
            order.SetCoupon(null, null, ctx);
            await RecalculateAsync(order, ctx.Now, ct);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        await BroadcastAsync(order, ctx);
        return await BuildOrderPromotionsAsync(order, true, ct);
    }

    /// <summary>Releases the order's reserved coupon uses and gives them back to their coupons.</summary>
    private async Task ReleaseCouponReservationsAsync(Order order, DateTimeOffset now, CancellationToken ct)
    {
        // The reserved redemptions are listed in full before the loop, so the coupon lookups
        // inside it do not query the context while this query is still being read.
        foreach (var redemption in await Redemptions
                     .Where(r => r.OrderId == order.Id && r.Status == CouponRedemptionStatus.Reserved)
                     .ToListAsync(ct))
        {
            // A coupon row that no longer exists is skipped by the null check, but its redemption
            // is still released.
            redemption.Release(now);
            (await Coupons.FirstOrDefaultAsync(c => c.Id == redemption.CouponId, ct))?.ReleaseUse();
        }
    }

    public Task<OrderPromotionsDto> SuppressAsync(
        Guid orderId,
        Guid promotionId,
        SuppressPromotionRequest request,
        CancellationToken ct)
    {
        return MutateAsync(
            orderId,
            PermissionKeys.PromotionsSuppress,
            // The name is taken from the promotion applied to the order when present, otherwise from
            // the promotion table; an unknown id is not found.
            async (order, ctx) => order.SuppressPromotion(
                promotionId,
                order.AppliedPromotions.FirstOrDefault(a => a.PromotionId == promotionId)?.Name
                    ?? await Promotions.AsNoTracking().Where(p => p.Id == promotionId).Select(p => p.Name).FirstOrDefaultAsync(ct)
                    ?? throw NotFound(promotionId),
                request.Reason,
                ctx),
            ct);
    }

    public Task<OrderPromotionsDto> RestoreAsync(Guid orderId, Guid promotionId, CancellationToken ct)
    {
        return MutateAsync(
            orderId,
            PermissionKeys.PromotionsRestore,
            (Order order, OpContext ctx) =>
            {
                // This lambda does no asynchronous work, so it returns a completed task.
                order.RestoreSuppressedPromotion(promotionId, ctx);
                return Task.CompletedTask;
            },
            ct);
    }

    public Task<OrderPromotionsDto> SetStaffAsync(Guid orderId, StaffDiscountRequest request, CancellationToken ct)
    {
        return MutateAsync(
            orderId,
            PermissionKeys.PromotionsStaffDiscount,
            async (order, ctx) =>
            {
                // Only active users qualify; an inactive or unknown staff id is not found.
                var staff = await db.Users.AsNoTracking()
                    .Where(u => u.Id == request.StaffUserId && u.IsActive)
                    .Select(u => new { u.Id, u.Name })
                    .FirstOrDefaultAsync(ct) ?? throw new NotFoundException(nameof(User), request.StaffUserId);
                // Only the staff id and name are passed to the order.
                order.SetStaffDiscount(staff.Id, staff.Name, ctx);
            },
            ct);
    }

    public Task<OrderPromotionsDto> ClearStaffAsync(Guid orderId, CancellationToken ct)
    {
        return MutateAsync(
            orderId,
            PermissionKeys.PromotionsStaffDiscount,
            (Order order, OpContext ctx) =>
            {
                order.SetStaffDiscount(null, null, ctx);
                return Task.CompletedTask;
            },
            ct);
    }

    public Task<OrderPromotionsDto> SetMemberAsync(Guid orderId, LoyaltyMemberPromotionRequest request, CancellationToken ct)
    {
        return MutateAsync(
            orderId,
            PermissionKeys.PromotionsManualLoyaltyCard,
            async (order, ctx) =>
            {
                // The loyalty service is resolved per call from the provider; its lookup turns the
                // scanned token into the member.
                var member = await services.GetRequiredService<LoyaltyService>().LookupAsync(request.QrToken, ct);
                // The order keeps only the member's display name and masked phone, as "Name (phone)".
                order.SetLoyaltyMember(member.DisplayName + " (" + member.MaskedPhone + ")", ctx);
            },
            ct);
    }

    public Task<OrderPromotionsDto> ClearMemberAsync(Guid orderId, CancellationToken ct)
    {
        return MutateAsync(
            orderId,
            PermissionKeys.PromotionsManualLoyaltyCard,
            (Order order, OpContext ctx) =>
            {
                // Clearing passes null, removing the member name from the order.
                order.SetLoyaltyMember(null, ctx);
                return Task.CompletedTask;
            },
            ct);
    }

    public Task<OrderPromotionsDto> RecalculateAsync(Guid orderId, CancellationToken ct)
        => MutateAsync(orderId, PermissionKeys.PromotionsApply, async (order, ctx) =>
        {
            // Frozen promotions are unfrozen first so the evaluation can replace them; the module
            // licence is checked before the evaluation runs.
            if (order.PromotionsFrozen) order.UnfreezePromotions(ctx);
            // If the module is not licensed this throws after the unfreeze but before evaluation.
            services.GetRequiredService<ServerLicense>().RequireModule(LicenseModule.Promotions);
            await RecalculateAsync(order, ctx.Now, ct);
        }, ct);

    /// <summary>Evaluates the rule set on the tracked order (gift lines included) through the save hook.</summary>
    private Task<PromotionEvaluation> RecalculateAsync(Order order, DateTimeOffset now, CancellationToken ct)
        => services.GetRequiredService<PromotionSaveHook>().EvaluateAsync(db, order, now, ct);

    /// <summary>
    /// Every promotion change on an order is announced as a discount change, carrying totals after
    /// re-evaluation and the device that made the change.
    /// </summary>
    private Task BroadcastAsync(Order order, OpContext ctx)
    {
        return events.OrderChanged(new OrderChangedEvent(
            order.Id,
            order.OrderNo,
            order.TableId,
            order.Type,
            order.Status,
            order.TotalAmount,
            order.PaidAmount,
            OrderChangeKinds.Discount,
            ctx.Now,
            ctx.DeviceId));
    }

    /// <summary>
    /// The entity label comes from the localized message table.
    /// </summary>
    private static NotFoundException NotFound(Guid id) => new(Messages.Get("Promotion"), id);

    /// <summary>
    /// Percent change from previous to current, rounded to one decimal with halves away from zero;
    /// a zero previous gives null in place of a division by zero. Example: current 1, previous 3
    /// gives -2/3 × 100 = -66.67, shown as -66.7.
    /// </summary>
    internal static decimal? Delta(decimal current, decimal previous)
        => previous == 0 ? null : decimal.Round((current - previous) / previous * 100m, 1, MidpointRounding.AwayFromZero);
}
