using System.Globalization;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Audit;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Payments;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Contracts;
using Galvotec.Pos.Server.Contracts.Errors;
using Galvotec.Pos.Server.Integration.Fiscal;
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

    private DbSet<Promotion> Promotions => db.Set<Promotion>();
    private DbSet<PromotionCoupon> Coupons => db.Set<PromotionCoupon>();
    private DbSet<PromotionCouponRedemption> Redemptions => db.Set<PromotionCouponRedemption>();

    public IReadOnlyList<PromotionTemplateDto> Templates() => PromotionTemplates.All;

    public async Task<IReadOnlyList<PromotionSummaryDto>> ListAsync(bool includeArchived, CancellationToken ct)
    {
        IQueryable<Promotion> query = Promotions.AsNoTracking();
        if (!includeArchived)
            query = query.Where(x => x.Status == PromotionStatus.Active);
        List<Promotion> items = await query
            .OrderByDescending(x => x.IsActive)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .ToListAsync(ct);
        // Coupon totals are grouped in the database and keyed by promotion; promotions with no
        // coupons fall back to (0, 0) through GetValueOrDefault below.
        Dictionary<Guid, (int Total, int Remaining)> coupons = (await Coupons
            .AsNoTracking()
            .GroupBy(x => x.PromotionId)
            .Select(x => new
            {
                PromotionId = x.Key,
                Total = x.Count(),
                Remaining = x.Sum(y => Math.Max(0, y.MaxUses - y.UsedCount))
            })
            .ToListAsync(ct))
            .ToDictionary(x => x.PromotionId, x => (x.Total, x.Remaining));
        return items.Select(x =>
        {
            PromotionRule rule = x.Rule;
            // Only the first id of each target list is taken; this is enough to learn which kinds
            // of target the rule has.
            string?[] targets =
            [
                rule.ProductIds.Select(y => "product:" + y).FirstOrDefault(),
                rule.CategoryIds.Select(y => "category:" + y).FirstOrDefault(),
                rule.PaymentMethodNames.Select(y => "payment:" + y).FirstOrDefault()
            ];
            // More than one distinct target kind gives "mixed"; exactly one gives its prefix
            // (product, category or payment); none gives "order".
            string targetType = targets.Where(y => y is not null).Select(y => y!.Split(':')[0]).Distinct().Count() > 1
                ? "mixed"
                : targets.FirstOrDefault(y => y is not null)?.Split(':')[0] ?? "order";
            (int total, int remaining) = coupons.GetValueOrDefault(x.Id);
            return new PromotionSummaryDto(
                x.Id,
                x.Name,
                x.Kind,
                x.Scope,
                x.StackPolicy,
                x.ConflictPolicy,
                x.Priority,
                x.IsActive,
                x.Status,
                x.SortOrder,
                x.FirstPromotionDisplayMode,
                x.AllowGuestTransfer,
                x.IncludeAggregatorTotals,
                x.StartsOn,
                x.PrimaryEndsOn,
                x.EndsOn,
                x.EffectiveTimeStart,
                x.EffectiveTimeEnd,
                x.DaysOfWeekMask,
                x.MinOrderAmount,
                x.MaxDiscountAmount,
                x.AllowCouponStacking,
                x.ShowInPreorderCampaigns,
                x.TargetUsageSource,
                rule.ProductIds.Count + rule.CategoryIds.Count + rule.PaymentMethodNames.Count,
                targetType,
                total,
                remaining);
        }).ToList();
    }

    public async Task<PromotionDto> GetAsync(Guid id, CancellationToken ct)
    {
        Promotion promotion = await Promotions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound();
        return await Map(promotion, ct);
    }

    public async Task<PromotionDto> CreateAsync(PromotionDefinitionDto request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        var promotion = Promotion.Create(PromotionMapping.ToRule(request, default), ctx);
        Promotions.Add(promotion);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await Map(promotion, ct);
    }

    public async Task<PromotionDto> UpdateAsync(Guid id, PromotionDefinitionDto request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        Promotion promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound();
        promotion.Replace(PromotionMapping.ToRule(request, id), ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await Map(promotion, ct);
    }

    public async Task<PromotionDto> SetActiveAsync(Guid id, bool active, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        Promotion promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound();
        promotion.SetActive(active, ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await Map(promotion, ct);
    }

    public async Task<PromotionDto> CopyAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        Promotion source = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound();
        // The copy gets a default id so Create treats it as a new promotion; every other rule
        // field is carried over unchanged.
        PromotionRule rule = source.Rule with { Id = default, Name = source.Name + " (kopya)" };
        var copy = Promotion.Create(rule, ctx);
        Promotions.Add(copy);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await Map(copy, ct);
    }

    public async Task ArchiveAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        Promotion promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound();
        promotion.Archive(ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
    }

    public async Task<PromotionSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        PromotionCoexistencePolicy policy = await db.Set<PromotionCoexistencePolicy>()
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == Promotion.CoexistenceSingletonId, ct) ?? throw NotFound();
        return new PromotionSettingsDto(
            policy.AllowCouponWithPortal,
            policy.CouponWithPortalConverted,
            policy.AllowCouponAfterConversion,
            policy.AllowOrderPromotionWithCoupon,
            policy.AllowItemPromotionWithCoupon);
    }

    public async Task<PromotionSettingsDto> UpdateSettingsAsync(PromotionSettingsDto request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        PromotionCoexistencePolicy policy = await db.Set<PromotionCoexistencePolicy>()
            .SingleAsync(x => x.Id == Promotion.CoexistenceSingletonId, ct);
        policy.Replace(
            request.AllowCouponWithPortal,
            request.CouponWithPortalConverted,
            request.AllowCouponAfterConversion,
            request.AllowOrderPromotionWithCoupon,
            request.AllowItemPromotionWithCoupon,
            ctx);
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return await GetSettingsAsync(ct);
    }

    private async Task<PromotionDto> Map(Promotion p, CancellationToken ct)
    {
        // Each mapping reloads every product, category, payment method and provider name, so the
        // cost grows with the menu size rather than with the promotion.
        Func<Guid, string> lookup = await LookupsAsync(ct);
        return PromotionMapping.ToDto(p, $"{PosConstants.ApiRoutePrefix}/contracts/promotions/{p.Id}", lookup);
    }

    private async Task<Func<Guid, string>> LookupsAsync(CancellationToken ct)
    {
        // Products, categories, payment methods and providers share one dictionary; a later set
        // overwrites an earlier entry with the same id.
        Dictionary<Guid, string> values = [];
        foreach (var item in await db.Set<Galvotec.Pos.Core.Menu.Product>().AsNoTracking().Select(x => new { x.Id, Name = x.Name.Default }).ToListAsync(ct))
            values[item.Id] = item.Name;
        foreach (var item in await db.Set<Galvotec.Pos.Core.Menu.MenuCategory>().AsNoTracking().Select(x => new { x.Id, Name = x.Name.Default }).ToListAsync(ct))
            values[item.Id] = item.Name;
        foreach (var item in await db.Set<Galvotec.Pos.Core.Payments.PaymentMethodDefinition>().AsNoTracking().Select(x => new { x.Id, Name = x.Name.Default }).ToListAsync(ct))
            values[item.Id] = item.Name;
        foreach (var item in await db.Set<Galvotec.Pos.Core.Payments.PaymentProvider>().AsNoTracking().Select(x => new { x.Id, x.Name }).ToListAsync(ct))
            values[item.Id] = item.Name;
        // Ids with no known name render as the raw Guid text instead of failing.
        return id => values.TryGetValue(id, out string? value) ? value : id.ToString();
    }

    public async Task<IReadOnlyList<CouponDto>> GenerateCouponsAsync(Guid promotionId, GenerateCouponsRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, request.ClientOperationId, ct);
        Promotion? promotion = await Promotions.FirstOrDefaultAsync(x => x.Id == promotionId, ct) ?? throw NotFound();
        if (promotion.Scope != PromotionScope.Coupon)
            throw new BusinessException(ErrorCodes.BusinessRuleViolation, "Yalnızca kupon kampanyalarında kupon üretilebilir.", [new("promotionId", "Kupon kampanyası değil.")]);
        // MaxUses must be 1 or more; zero or negative counts are rejected before any code is
        // generated.
        if (request.MaxUses <= 0)
            throw new BusinessException(ErrorCodes.Validation, "Kullanım hakkı 1 veya daha büyük olmalıdır.", [new("maxUses", "Geçersiz kullanım hakkı.")]);
        List<string> generated = PromotionCouponGenerator.GenerateUnique(request.Quantity, request.CountryCode, request.FormatMask, request.RandomLength);
        // Codes already stored for this promotion are dropped from the batch, so the result may be
        // shorter than the requested quantity.
        foreach (string existingCode in await Coupons.Where(x => x.PromotionId == promotionId).Select(x => x.Code).ToListAsync(ct))
            generated.Remove(existingCode);
        // Throws only when every generated code collided; a partly reduced batch is still saved.
        if (generated.Count == 0 && request.Quantity > 0)
            throw new BusinessException(ErrorCodes.Validation, "Üretilebilecek benzersiz kupon kalmadı. Uzunluk/format maskesini gözden geçirin.", []);
        var now = ctx.Now;
        // Without a label, the batch is named from the operation time, for example
        // Batch-20240102153000.
        var batchLabel = string.IsNullOrWhiteSpace(request.BatchLabel) ? $"Batch-{now:yyyyMMddHHmmss}" : request.BatchLabel.Trim();
        List<PromotionCoupon> items = generated.Select(code => PromotionCoupon.Create(promotionId, code, request.MaxUses, request.ValidTo, batchLabel, ctx)).ToList();
        foreach (PromotionCoupon item in items)
            db.Set<PromotionCoupon>().Add(item);
        await db.SaveChangesAsync(ct);
        return items.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<CouponDto>> ListCouponsAsync(Guid promotionId, CancellationToken ct)
    {
        var list = await Coupons.Where(x => x.PromotionId == promotionId)
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(ct);
        return list.Select(Map).ToList();
    }

    public async Task<(string FileName, byte[] Content)> CouponsCsvAsync(Guid promotionId, CancellationToken ct)
    {
        Promotion promotion = await Promotions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == promotionId, ct) ?? throw NotFound();
        var coupons = await Coupons.AsNoTracking()
            .Where(x => x.PromotionId == promotionId)
            .OrderBy(x => x.Code)
            .ToListAsync(ct);
        // Header columns are fixed; rows follow in code order.
        List<string> lines = ["code,partie,bitis,kullanim,kalan_hak,durum"];
        lines.AddRange(coupons.Select(x => string.Join(',',
            Csv(x.Code),
            Csv(x.BatchLabel),
            x.ValidTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            x.MaxUses.ToString(CultureInfo.InvariantCulture),
            (x.MaxUses - x.UsedCount).ToString(CultureInfo.InvariantCulture),
            x.IsActive ? "Aktif" : "Pasif")));
        // Rows are joined with a bare line feed and encoded as UTF-8 without a byte order mark.
        return ("promosyon_kuponlari.csv", System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines)));
    }

    internal static string Csv(string? value)
    {
        if (value is null) return "";
        // Quotes the value when it contains a semicolon or a double quote and doubles inner
        // quotes, so a"b becomes "a""b".
        return value.Contains(';') || value.Contains('"')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    public async Task<CouponValidationDto> ValidateCouponAsync(string code, CancellationToken ct)
    {
        var coupon = await FindCouponAsync(code, ct);
        if (coupon is null) return Invalid(code, "Kupon bulunamadı.");
        Promotion? promotion = await Promotions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == coupon.PromotionId, ct);
        if (promotion is null) return Invalid(code, "Kuponun bağlı olduğu promosyon bulunamadı.");
        if (!coupon.IsActive || !promotion.IsActive || promotion.Status != PromotionStatus.Active)
            return Invalid(code, "Kupon veya promosyon aktif değil.");
        DateOnly today = await clock.TodayAsync(ct);
        DateTimeOffset now = await clock.NowAsync(ct);
        // Minutes since midnight of the business clock's current time, 0 to 1439; compared against
        // the promotion's start and end minutes below.
        int timeMinute = checked((int)now.TimeOfDay.TotalMinutes);
        // Promotion date range is checked before the coupon's own dates, so a coupon inside its
        // own window still fails once the campaign has ended.
        if (today < promotion.StartsOn || today > promotion.EndsOn)
            return Invalid(code, "Kupon geçerlilik penceresinin dışında.");
        if (coupon.ValidFrom is not null && today < coupon.ValidFrom)
            return Invalid(code, $"Bu kupon {coupon.ValidFrom:d} tarihinde başlayacak.", coupon);
        // An expired coupon reports zero remaining uses even if MaxUses exceeds UsedCount.
        if (coupon.ValidTo is not null && today > coupon.ValidTo)
            return Invalid(code, $"Kuponun süresi {coupon.ValidTo:d} tarihinde doldu.", coupon, RemainingUses: 0);
        if (promotion.EffectiveTimeStart is not null && promotion.EffectiveTimeEnd is not null)
        {
            int s = promotion.EffectiveTimeStart.Value.Hour * 60 + promotion.EffectiveTimeStart.Value.Minute;
            int e = promotion.EffectiveTimeEnd.Value.Hour * 60 + promotion.EffectiveTimeEnd.Value.Minute;
            // When the start minute is after the end minute the window wraps past midnight, so
            // 22:00–02:00 (s=1320, e=120) accepts 23:30 (1410) and 01:00 (60) but rejects 12:00
            // (720); both ends are inclusive.
            bool inTime = s <= e ? timeMinute >= s && timeMinute <= e : timeMinute >= s || timeMinute <= e;
            if (!inTime) return Invalid(code, "Kupon promosyonunda şu anki saat penceresi yok.");
        }
        // DayOfWeek runs Sunday=0 to Saturday=6, so this tests bits 1 through 7 of the mask:
        // Sunday is bit 1 (value 2), Monday bit 2 (value 4), Saturday bit 7 (value 128); bit 0 is
        // never tested.
        if ((promotion.DaysOfWeekMask & (1 << ((int)today.DayOfWeek + 1) % 8)) == 0)
            return Invalid(code, "Kuponun geçerli olduğu pencerede bugünün gün filtresi yok.");
        // Clamped at zero so a coupon used beyond its limit never reports a negative remaining
        // count.
        int remaining = Math.Max(0, coupon.MaxUses - coupon.UsedCount);
        return new CouponValidationDto(true, coupon.Id, promotion.Id, code, promotion.Name, remaining);
    }

    private static CouponDto Map(PromotionCoupon c) => new(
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
        Order order = await LoadOrderAsync(orderId, false, ct);
        return await BuildOrderResultAsync(order, false, ct);
    }

    public async Task<OrderPromotionsDto> SetCouponAsync(Guid orderId, OrderCouponRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsApply, ct: ct);
        // The order lease is taken before loading so no other job changes the order between
        // reading and saving.
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);
        Order order = await LoadOrderAsync(orderId, true, ct);
        var resolved = await CouponCode.ResolveAsync(db, request.Code, ct);
        // An unknown code leaves the order untouched and only returns the message with the current
        // state.
        if (resolved is null)
            return await BuildOrderResultAsync(order, true, ct, "Kupon bulunamadı.");
        var (coupon, promotion) = resolved.Value;
        // Coupon change, recalculation and save happen in one transaction; the broadcast runs only
        // after commit.
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        order.SetCoupon(coupon.Code, promotion.Id, ctx);
        await RecalculateAsync(order, ctx.Now, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await BroadcastAsync(order, ctx);
        return await BuildOrderResultAsync(order, true, ct);
    }

    public async Task<OrderPromotionsDto> RemoveCouponAsync(Guid orderId, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsApply, ct: ct);
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);
        Order order = await LoadOrderAsync(orderId, true, ct);
        // With no coupon set there is nothing to remove, so no transaction, save or broadcast
        // takes place.
        if (order.CouponCode is null)
            return await BuildOrderResultAsync(order, true, ct);
        await using (IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct))
        {
            order.SetCoupon(null, null, ctx);
            await RecalculateAsync(order, ctx.Now, ct);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        await BroadcastAsync(order, ctx);
        return await BuildOrderResultAsync(order, true, ct);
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
            async (order, ctx) => await order.SuppressPromotionAsync(
                await FindPromotionByIdAsync(promotionId, ct),
                request.ReasonId,
                request.CustomReason,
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
            async (order, ctx) => await order.SetStaffDiscountAsync(request.PolicyId, request.CustomReason, ctx),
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
            (Order order, OpContext ctx) =>
            {
                order.SetLoyaltyMember(request.MemberCode, ctx);
                return Task.CompletedTask;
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
                order.SetLoyaltyMember(null, ctx);
                return Task.CompletedTask;
            },
            ct);
    }

    public Task<OrderPromotionsDto> RecalculateAsync(Guid orderId, CancellationToken ct)
        => MutateAsync(orderId, PermissionKeys.PromotionsApply, async (order, ctx) => await RecalculateAsync(order, ctx.Now, ct), ct);

    /// <summary>
    /// Shared flow for order changes: permission context, order lease, tracked load, transaction,
    /// action, recalculation, save, commit, then broadcast. The action always runs before
    /// recalculation so totals reflect the change.
    /// </summary>
    private async Task<OrderPromotionsDto> MutateAsync(
        Guid orderId,
        string operation,
        Func<Order, OpContext, Task> action,
        CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(operation, ct: ct);
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);
        Order order = await LoadOrderAsync(orderId, true, ct);
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        await action(order, ctx);
        await RecalculateAsync(order, ctx.Now, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Broadcast follows commit so listeners never see a change that could still roll back.
        await BroadcastAsync(order, ctx);
        return await BuildOrderResultAsync(order, true, ct);
    }

    private async Task<Order> LoadOrderAsync(Guid id, bool tracking, CancellationToken ct)
    {
        IQueryable<Order> query = tracking ? db.Set<Order>() : db.Set<Order>().AsNoTracking();
        return await query.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new BusinessException(ErrorCodes.ResourceNotFound, "Sipariş bulunamadı.", [new("id", "Tanımlı değil.")]);
    }

    private Task BroadcastAsync(Order order, OpContext ctx)
    {
        return events.OrderChanged(new Galvotec.Pos.Contracts.Realtime.OrderChangedEvent(
            order.Id,
            order.OrderNo,
            order.TableId,
            order.Type,
            order.Status,
            order.TotalAmount,
            order.PaidAmount,
            AuditEntityKinds.Order,
            ctx.Now,
            ctx.DeviceId));
    }

    private async Task<OrderPromotionsDto> BuildOrderResultAsync(
        Order order,
        bool includeOrder,
        CancellationToken ct,
        string? message = null)
    {
        Func<Guid, string> lookup = await LookupsAsync(ct);
        return PromotionMapping.ToOrderDto(
            order,
            includeOrder ? $"{PosConstants.ApiRoutePrefix}/contracts/orders/{order.Id}" : null,
            lookup) with { Message = message ?? (order.CouponCode is null ? null : order.LastCouponMessage) };
    }

    public async Task<PromotionPreviewDto> PreviewAsync(PromotionPreviewRequest request, CancellationToken ct)
    {
        List<Promotion> promotions = await Promotions
            .AsNoTracking()
            .Where(x => x.IsActive && x.Status == PromotionStatus.Active)
            .Where(x => request.IncludePreorderCampaigns || !x.ShowInPreorderCampaigns)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .ToListAsync(ct);
        // For each coupon campaign, the active coupon with the earliest ValidTo is picked, with
        // one query per campaign; campaigns without an active coupon are dropped.
        Dictionary<Guid, (string Code, int Remaining, DateOnly? ValidTo)> coupons = promotions
            .Where(x => x.Scope == PromotionScope.Coupon)
            .ToDictionary(
                x => x.Id,
                x => Coupons
                    .AsNoTracking()
                    .Where(y => y.PromotionId == x.Id && y.IsActive)
                    .OrderBy(y => y.ValidTo)
                    .Select(y => new { y.Code, Remaining = Math.Max(0, y.MaxUses - y.UsedCount), y.ValidTo })
                    .FirstOrDefault() is { } coupon
                    ? (coupon.Code, coupon.Remaining, coupon.ValidTo)
                    : ((string Code, int Remaining, DateOnly? ValidTo)?)null)
            .Where(x => x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value!.Value);
        Func<Guid, string> lookup = await LookupsAsync(ct);
        DiscountSuggestionResult engine = DiscountSuggestionEngine.Suggest(
            promotions.Select(x => x.Rule).ToList(),
            request.Lines.Select(x => new PromotionPreviewLine(x.Key, x.ProductId, x.CategoryId, x.UnitAmount, x.Quantity, x.TaxRateDecimal, x.Portion, x.DisabledPromotionIds, x.Gift, default)).ToList(),
            await clock.TodayAsync(ct),
            request.Channel,
            request.PaymentMethodId,
            request.ProviderId,
            request.OrderType is PromotionOrderType.InStorePickup or PromotionOrderType.CarPickup ? PromotionOrderType.Takeaway : request.OrderType,
            request.CouponCode,
            request.Country,
            request.IncludePreorderCampaigns,
            lookup,
            coupons);
        Dictionary<Guid, Promotion> definitions = promotions.ToDictionary(x => x.Id);

        List<PreviewLineDto> lines = engine.PreviewLines.Select(x => new PreviewLineDto(x.Key, x.UnitAmount, x.Quantity, x.TaxRateDecimal, x.GrossUnitAmount, x.LineBaseGross, x.LineDiscountGross, x.LineNetGross, x.AppliedPromotions.Select(y => new LinePromotionDto(y.PromotionId, y.Name, y.Kind, y.EffectiveValue, y.ReadOnly)).ToList(), x.DisplayNote)).ToList();
        List<PromotionHintDto> availableHints = engine.AvailableHints.Select(x => Map(x, definitions)).ToList();
        List<PromotionHintDto> suppressed = engine.SuppressedAutomaticOffers.Select(x => Map(x, definitions)).ToList();

        var gifts = new List<GiftLineDto>();
        foreach (GiftSuggestion gift in engine.SuggestedGifts)
        {
            Galvotec.Pos.Core.Menu.Product? product = await db.Set<Galvotec.Pos.Core.Menu.Product>()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == gift.ProductId, ct);
            // A gift whose product no longer exists is reported as a suppressed hint instead of a
            // gift line.
            if (product is null)
            {
                suppressed.Add(new PromotionHintDto(gift.PromotionId, lookup(gift.PromotionId), gift.Message, null));
                continue;
            }
            gifts.Add(new GiftLineDto(gift.PromotionId, lookup(gift.PromotionId), gift.ProductId, lookup(gift.ProductId), gift.GiftAmount, gift.Message));
        }

        // Lines are grouped by tax rate; each line is rounded on its own before adding, so totals
        // can differ from rounding the sum.
        Dictionary<Guid, (decimal Rate, decimal Base, decimal Tax, decimal Net)> byRate = [];
        foreach (PreviewLineDto line in lines)
        {
            Guid rateId = PromotionCalculator.OwnTaxRateId(line.TaxRateDecimal);
            byRate[rateId] = byRate.GetValueOrDefault(rateId) with
            {
                Rate = line.TaxRateDecimal,
                Base = byRate.GetValueOrDefault(rateId).Base + PosMath.RoundMoney(line.LineBaseGross / (1m + line.TaxRateDecimal)),
                Tax = byRate.GetValueOrDefault(rateId).Tax + PosMath.RoundMoney(line.LineNetGross / (1m + line.TaxRateDecimal)),
                Net = byRate.GetValueOrDefault(rateId).Net + PosMath.RoundMoney(line.LineNetGross)
            };
        }

        return new PromotionPreviewDto(
            engine.OriginalGrossSubtotal,
            engine.ProductDiscountGross,
            engine.OrderSubtotalGross,
            engine.OrderLevelDisplayDiscount + Math.Max(0, engine.CouponDiscountGross),
            engine.ExtraCharges,
            engine.PayableGross,
            engine.OriginalGrossSubtotal == 0 ? 0 : PosMath.RoundMoney(engine.PayableGross / engine.OriginalGrossSubtotal),
            lines,
            engine.AutomaticOffers.Concat(engine.SupportedCouponOffers).Select(x => Map(x, definitions)).ToList(),
            availableHints,
            engine.AreStacked,
            engine.Excluded.Items.Count == 0 ? null : "Bazı promosyonlar bu kombinasyonda kullanılamıyor.",
            engine.Benefits,
            suppressed,
            engine.WinnersByKind,
            engine.Perks
                .Select(x => new PromotionPerkDto(
                    x.PromotionId,
                    x.PromotionName,
                    x.Kind,
                    lookup(x.TargetId),
                    x.Quantity,
                    x.PriceOverride,
                    x.SortOrder))
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Name, StringComparer.Create(Turkish, false))
                .ToList(),
            byRate.Select(x => new PriceBreakdownDto(
                    x.Key,
                    "%" + (x.Value.Rate * 100m).ToString(CultureInfo.InvariantCulture),
                    x.Value.Rate,
                    x.Value.Base,
                    x.Value.Tax,
                    x.Value.Net))
                .OrderBy(x => x.Ratio)
                .ToList(),
            gifts);
    }

    private static PromotionHintDto Map(DiscountSuggestion item, IReadOnlyDictionary<Guid, Promotion> definitions)
        => new(
            item.PromotionId,
            item.Name,
            item.Message,
            item.StatusCode is { } code
                ? new FailureReasonDto(code)
                : null);

    public async Task<PromotionReportDto> ReportAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        DateOnly today = await clock.TodayAsync(ct);
        // Without bounds the report covers the last 30 days up to today, both ends included.
        DateOnly startDate = from ?? today.AddDays(-30);
        DateOnly endDate = to ?? today;
        // Day bounds are built in UTC, from 00:00 of the start date to the last tick of the end
        // date.
        var start = new DateTimeOffset(startDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var end = new DateTimeOffset(endDate.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero);
        Func<Guid, string> lookup = await LookupsAsync(ct);
        var daily = await db.Set<PromotionDailyReport>().AsNoTracking()
            .Where(x => x.BusinessDate >= startDate && x.BusinessDate <= endDate)
            .ToListAsync(ct);
        var redemptions = await Redemptions.AsNoTracking()
            .Where(x => x.RedeemedAt >= start && x.RedeemedAt <= end)
            .ToListAsync(ct);

        var grouped = daily.GroupBy(x => x.PromotionId).Select(group => new
        {
            PromotionId = group.Key,
            Uses = group.Sum(x => x.UsageCount),
            Orders = group.Sum(x => x.OrderCount),
            Sales = group.Sum(x => x.PromotionalSales),
            Gross = group.Sum(x => x.DiscountGross),
            Net = group.Sum(x => x.DiscountNet)
        }).ToList();
        var redemptionGroups = redemptions.GroupBy(x => x.PromotionId).ToDictionary(x => x.Key, x => x.Count());
        // Total uses include daily report uses plus coupon redemptions; it is the base for the
        // share percentage.
        decimal totalUses = grouped.Sum(x => x.Uses) + redemptions.Count;
        List<PromotionReportRowDto> rows = grouped
            .Select(item =>
            {
                // Each row loads the promotions table into memory and scans it.
                Promotion? promotion = Promotions.AsNoTracking().AsEnumerable().FirstOrDefault(x => x.Id == item.PromotionId);
                int uses = item.Uses + redemptionGroups.GetValueOrDefault(item.PromotionId);
                return new PromotionReportRowDto(
                    item.PromotionId,
                    lookup(item.PromotionId),
                    promotion?.Kind ?? PromotionKind.Coupon,
                    promotion?.Scope ?? PromotionScope.Coupon,
                    item.Orders + redemptionGroups.GetValueOrDefault(item.PromotionId),
                    uses,
                    item.Sales,
                    item.Gross,
                    item.Net,
                    item.Gross - item.Net,
                    totalUses == 0 ? 0 : decimal.Round(uses / totalUses * 100m, 1, MidpointRounding.AwayFromZero),
                    0);
            })
            .OrderByDescending(x => x.PromotionalSales)
            .ToList();
        // Product usage comes from each day's JSON breakdown; null JSON yields no rows, and only
        // the top 10 by quantity are kept.
        var topProducts = daily
            .SelectMany(x => System.Text.Json.JsonSerializer.Deserialize<List<ProductUsage>>(x.ProductBreakdownJson) ?? [])
            .GroupBy(x => x.ProductId)
            .Select(x => new PromotionProductUsageDto(x.Key, lookup(x.Key), x.Sum(y => y.Quantity)))
            .OrderByDescending(x => x.Quantity)
            .Take(10)
            .ToList();
        return new PromotionReportDto(
            startDate,
            endDate,
            grouped.Sum(x => x.Sales),
            grouped.Sum(x => x.Gross),
            grouped.Sum(x => x.Net),
            grouped.Sum(x => x.Orders),
            grouped.Sum(x => x.Uses),
            grouped.Sum(x => x.Sales - x.Net),
            grouped.Sum(x => x.Net),
            rows,
            topProducts,
            BuildCoexistenceReport(daily, lookup));
    }

    private static PromotionCoexistenceReportDto BuildCoexistenceReport(
        IReadOnlyCollection<PromotionDailyReport> daily,
        Func<Guid, string> lookup)
    {
        var couponPair = (PromotionOfferKind.CouponDiscount, PromotionOfferKind.OrderDiscount);
        var itemPair = (PromotionOfferKind.CouponDiscount, PromotionOfferKind.ItemPromotion);
        return new PromotionCoexistenceReportDto(
            daily.Sum(x => x.CouponOrderDiscountOfferCount),
            daily.Sum(x => x.CouponOrderDiscountAppliedCount),
            daily.Sum(x => x.CouponItemPromotionOfferCount),
            daily.Sum(x => x.CouponItemPromotionAppliedCount),
            PairTotals(daily.SelectMany(x => ParseCombinationCounts(x.CombinationCountJson)), couponPair, lookup),
            PairTotals(daily.SelectMany(x => ParseCombinationCounts(x.CombinationCountJson)), itemPair, lookup));
    }

    private static IReadOnlyList<CombinationCount> ParseCombinationCounts(string json)
        => System.Text.Json.JsonSerializer.Deserialize<List<CombinationCount>>(json) ?? [];

    private static IReadOnlyList<PromotionPairCountDto> PairTotals(
        IEnumerable<CombinationCount> counts,
        (PromotionOfferKind Left, PromotionOfferKind Right) pair,
        Func<Guid, string> lookup)
        => counts
            .Where(x => x.Kinds.Contains(pair.Left) && x.Kinds.Contains(pair.Right))
            .GroupBy(x => (x.Kinds[0], x.Kinds[1]))
            .Select(x => new PromotionPairCountDto(
                FormatOfferKind(x.Key.Item1),
                FormatOfferKind(x.Key.Item2),
                x.Sum(y => y.Count),
                x.SelectMany(y => y.PromotionIds).Distinct().Order().Select(y => lookup(y)).ToList(),
                x.SelectMany(y => y.PromotionIds).Distinct().Order().ToList()))
            .OrderByDescending(x => x.Count)
            .ToList();

    private static string FormatOfferKind(PromotionOfferKind kind) => kind switch
    {
        PromotionOfferKind.CouponDiscount => "Kupon indirimi",
        PromotionOfferKind.OrderDiscount => "Sepet indirimi",
        PromotionOfferKind.AggregatorShippingDiscount => "Aggregator kargo indirimi",
        PromotionOfferKind.ItemPromotion => "Ürün promosyonu",
        PromotionOfferKind.Gift => "Hediye / fırsat",
        PromotionOfferKind.BankBenefit => "Banka avantajı",
        PromotionOfferKind.LoyaltyBenefit => "Sadakat avantajı",
        PromotionOfferKind.StaffDiscount => "Personel indirimi",
        _ => "Diğer"
    };

    public async Task<PromotionPackageResultDto> ImportPackageAsync(ImportPromotionPackageRequest request, CancellationToken ct)
    {
        // Only package version 1 is accepted; anything else returns without touching any item.
        if (request.Version != 1)
            return new PromotionPackageResultDto(false, request.Version, Array.Empty<PromotionPackageImportResultDto>(), ["Desteklenmeyen paket sürümü."]);
        List<PromotionPackageImportResultDto> results = [];
        List<string> errors = [];
        PromotionCoexistencePolicy policy = await db.Set<PromotionCoexistencePolicy>()
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == Promotion.CoexistenceSingletonId, ct) ?? throw new InvalidOperationException("S24 kampanya birlikte kullanım politikası seed'i kurulmuş olmalıdır.");
        // Items with sort order 0 go after all items with sort orders up to 1000.
        foreach (PromotionPackageItemDto item in request.Items.OrderBy(x => x.SortOrder == 0 ? 1_000 : x.SortOrder))
        {
            var checkError = PromotionPackageLicensing.Check(services, item);
            if (checkError is not null)
            {
                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, false, checkError));
                continue;
            }
            PromotionRule rule = PromotionMapping.ToRule(item.Definition, default);
            // Coupon-creating items take their stacking flag from the coexistence policy instead
            // of the package.
            if (item.Definition.CreatesCoupons)
                rule = rule with { AllowCouponStacking = policy.AllowCouponWithPortal };
            var errorsForItem = PromotionCoexistencePolicyValidator.Validate(rule, policy).ToList();
            errorsForItem.AddRange(PromotionRules.Validate(rule));
            // Each rejected item is recorded and skipped; other items still import.
            if (errorsForItem.Count != 0)
            {
                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, false, string.Join(" | ", errorsForItem)));
                continue;
            }
            OpContext? ctx = null;
            try
            {
                ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, item.ClientOperationId, ct);
                // An existing campaign matches by external code or by name, whichever the first
                // result finds.
                var existing = await Promotions.FirstOrDefaultAsync(
                    x => x.ExternalCode == item.ExternalCode || x.Name == item.Definition.Name,
                    ct);
                PromotionPackageImportStatus status;
                if (existing is null)
                {
                    Promotions.Add(Promotion.Create(
                        rule with { ExternalCode = item.ExternalCode },
                        ctx));
                    status = PromotionPackageImportStatus.Created;
                }
                else
                {
                    if (!item.Overwrite)
                    {
                        results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, false, "Kampanya zaten var; üzerine yazmayı seçin."));
                        continue;
                    }
                    // A matching fingerprint means the content is the same, so nothing is
                    // replaced.
                    if (existing.ChangeFingerprint == PromotionPackageLicensing.ContentFingerprint(item))
                    {
                        status = PromotionPackageImportStatus.Unchanged;
                    }
                    else
                    {
                        // Once any coupon of a coupon campaign has been used, its model cannot be
                        // changed by import.
                        if (rule.CreatesCoupons && existing.Rule.CreatesCoupons)
                        {
                            var used = await db.Set<PromotionCoupon>().AnyAsync(x => x.PromotionId == existing.Id && x.UsedCount > 0, ct);
                            if (used)
                            {
                                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, false, "Kullanılmış kupon kampanyasının usage/target modeli değiştirilemez; yeni kampanya/parti açın."));
                                continue;
                            }
                        }
                        if (rule.CreatesCoupons || existing.Rule.CreatesCoupons)
                        {
                            // New capacity is the paper batch's MaxUses, the number of codes
                            // otherwise, or zero when the new rule creates no coupons.
                            var remainingCouponCapacity = !rule.CreatesCoupons
                                ? 0
                                : rule.SourceKind == PromotionSourceKind.PaperCouponBatch
                                    ? item.Capacity?.MaxUses ?? 0
                                    : item.Codes.Count;
                            var reserved = await db.Set<PromotionCoupon>()
                                .Where(x => x.PromotionId == existing.Id)
                                .SumAsync(x => (int?)x.MaxUses, ct) ?? 0;
                            // Import refuses to shrink capacity below the uses already reserved by
                            // existing coupons.
                            if (reserved > remainingCouponCapacity)
                            {
                                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, false, "Yeni kupon sayısı mevcut kupon rezervasyonundan küçük olamaz."));
                                continue;
                            }
                        }
                        existing.Replace(
                            rule with { ExternalCode = item.ExternalCode },
                            ctx);
                        status = PromotionPackageImportStatus.Updated;
                    }
                }
                // The campaign is saved first, then the import operation record in a second save.
                await db.SaveChangesAsync(ct);
                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, true, status: status));
                await db.Set<PromotionPackageImportOperation>().AddAsync(new PromotionPackageImportOperation(
                    item.ClientOperationId,
                    ctx.OperationId,
                    item.ExternalCode,
                    status,
                    existing?.Id,
                    ctx.Now,
                    ctx.DeviceId,
                    policy.Revision),
                    ct);
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException) when (ctx is not null)
            {
                cache.Invalidate();
                var persisted = await db.Set<PromotionPackageImportOperation>().AsNoTracking()
                    .SingleAsync(x => x.ClientOperationId == item.ClientOperationId, ct);
                if (persisted.PackageItemFingerprint != PromotionPackageLicensing.ContentFingerprint(item)
                    || persisted.ExternalCode != item.ExternalCode)
                    throw;
                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, true, status: persisted.Status));
            }
            catch (Exception ex)
            {
                results.Add(new PromotionPackageImportResultDto(item.ExternalCode, item.ClientOperationId, false, ex.Message));
            }
        }
        // Success depends only on package-level errors, so a package whose items all failed still
        // reports success.
        return new PromotionPackageResultDto(errors.Count == 0, request.Version, results, errors);
    }

    private static BusinessException NotFound() => new(
        ErrorCodes.ResourceNotFound,
        "Kayıt bulunamadı.",
        [new("id", "Tanımlı değil.")]);

    internal static decimal? Delta(decimal current, decimal previous)
        => previous == 0 ? null : decimal.Round((current - previous) / previous * 100m, 1, MidpointRounding.AwayFromZero);

    private async Task<PromotionCoupon?> FindCouponAsync(string code, CancellationToken ct)
    {
        // Lookup uses the normalized code, so the entered form and the stored form need not match
        // exactly.
        string key = NormalizeCoupon(code);
        return await Coupons.FirstOrDefaultAsync(x => x.NormalizedCode == key, ct);
    }

    private static CouponValidationDto Invalid(string code, string reason, PromotionCoupon? item = null, Guid promotionId = default, string promotionName = "", int? RemainingUses = null)
        => new(false, item?.Id ?? default, promotionId, item?.Code ?? code, promotionName, RemainingUses ?? 0, [reason]);
}
