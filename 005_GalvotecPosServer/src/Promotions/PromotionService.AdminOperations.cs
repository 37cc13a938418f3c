/*
 * Handles the admin side of promotions: listing and loading promotions, saving and archiving them,
 * managing their coupons, validating coupon codes for the cashier, and changing promotions on a
 * single order. Promotion reads load the rules, day rules and time slots together, then map them
 * to summary DTOs using a product id-to-name lookup. Saving updates the domain object, reuses
 * existing rule identities by position, checks licence capacity, then reads the result back
 * through GetPromotionAsync. The five order operations all hand a callback to MutateOrderAsync
 * along with Permission.OverridePromotions.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Yönetici tarafı operasyonlar: promosyon CRUD, kupon üretimi, sipariş
/// promosyon müdahaleleri. Yeniden hesaplama <see cref="PromotionSaveHook"/>
/// üzerinden yapılır.
/// </summary>
public sealed partial class PromotionService
{
    /// <summary>
    /// Returns promotions newest first and leaves out archived ones unless includeArchived is set.
    /// </summary>
    public async Task<IReadOnlyList<PromotionSummaryDto>> ListPromotionsAsync(bool includeArchived, CancellationToken ct)
    {
        // The time is taken once, so every summary in the list is judged against the same instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<Promotion> promotions = await _db.Promotions
            .AsNoTracking()
            .Include(p => p.Rules)
            .ThenInclude(r => r.DayRule)
            .ThenInclude(d => d!.Slots)
            .Where(p => includeArchived || p.ArchivedAtUtc == null)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync(ct);
        // Loads every product's id and name in one query, so the mapping can resolve product ids
        // without a query per rule.
        Dictionary<Guid, string> productNames = (await _db.Products.AsNoTracking().Select(x => new { x.Id, x.Name }).ToListAsync(ct)).ToDictionary(x => x.Id, x => x.Name);
        // An unknown product id resolves to null instead of throwing.
        Func<Guid, string?> names = id => productNames.GetValueOrDefault(id);
        return promotions.Select(p => PromotionMapping.ToSummary(p, now, names)).ToList();
    }

    /// <summary>
    /// Returns null when no promotion has this id. Archived promotions are not filtered out here,
    /// so they can still be read back by id.
    /// </summary>
    public async Task<PromotionSummaryDto?> GetPromotionAsync(Guid id, CancellationToken ct)
    {
        Promotion? promotion = await _db.Promotions
            .AsNoTracking()
            .Include(p => p.Rules)
            .ThenInclude(r => r.DayRule)
            .ThenInclude(d => d!.Slots)
            .SingleOrDefaultAsync(x => x.Id == id, ct);
        if (promotion is null)
        {
            return null;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Dictionary<Guid, string> productNames = (await _db.Products.AsNoTracking().Select(x => new { x.Id, x.Name }).ToListAsync(ct)).ToDictionary(x => x.Id, x => x.Name);
        return PromotionMapping.ToSummary(
            promotion,
            now,
            productId => productNames.GetValueOrDefault(productId));
    }

    /// <summary>
    /// Creates or updates a promotion and its full rule tree in one save, then returns its summary
    /// as re-read from the database.
    /// </summary>
    public async Task<PromotionSummaryDto> SavePromotionAsync(SavePromotionRequest request, OpContext ctx, CancellationToken ct)
    {
        ctx.Require(Permission.ManagePromotions);
        // Attaching the acting user as Unchanged keeps EF from inserting or updating it when the
        // promotion references it.
        _db.Entry(ctx.User).State = EntityState.Unchanged;
        // A request.Id that matches nothing also yields null here, so a new promotion with a fresh
        // Guid is created and the requested id is not used.
        Promotion? existing = request.Id is null
            ? null
            : await _db.Promotions.Include(p => p.Rules).ThenInclude(r => r.DayRule).ThenInclude(d => d!.Slots).SingleOrDefaultAsync(x => x.Id == request.Id, ct);
        Promotion target = existing ?? new Promotion(Guid.NewGuid(), request.Name, request.Kind);
        (Guid RuleId, Guid? DayRuleId)[] identities = target.Rules.Select(r => (r.Id, r.DayRule?.Id)).ToArray();
        // Rules are paired with the identities captured before the update by position. For
        // example, if 2 rules are stored and 3 are sent, the first two reuse the old rule and
        // day-rule ids, and the third gets a new Guid with a null day-rule id.
        target.Update(
            request.Name,
            request.Kind,
            request.DiscountType,
            request.DiscountValue,
            request.CappedToCollectible,
            request.Part,
            request.Rules.Select(r => new PromotionRuleDefinition(
                    r.SubjectType,
                    r.ProductId,
                    r.ProductPortionId,
                    r.CategoryId,
                    r.MinQuantity,
                    r.SelectionMode,
                    r.TargetCategoryId,
                    r.GiftProductId,
                    r.GiftQuantity,
                    r.DiscountPercent,
                    r.TargetPrice,
                    r.TieredTiersJson,
                    r.DayRule is null
                        ? null
                        : new PromotionDayRuleDefinition(r.DayRule.DaysMask, r.DayRule.Slots.Select(s => new DayTimeSlot(s.StartMinute, s.EndMinute)))))
                .Select((rule, index) => (rule, index < identities.Length ? identities[index] : (Guid.NewGuid(), null))),
            request.StartDate,
            request.EndDate,
            request.IsActive);
        // Only a new promotion needs adding; an existing one is already tracked, so its changes
        // are picked up by SaveChangesAsync.
        if (existing is null)
        {
            _db.Promotions.Add(target);
        }
        // The count comes from the database before saving, so it covers stored non-archived
        // promotions (inactive ones included) but not the one being added here.
        _services.GetRequiredService<ServerLicense>().RequireCapacity(LicenseOverflow.MaxActivePromotions, await _db.Promotions.CountAsync(x => !x.ArchivedAtUtc.HasValue, ct));
        await _db.SaveChangesAsync(ct);
        // Re-reading through the no-tracking query builds the DTO from the stored rows. The result
        // cannot be null because the promotion was just saved.
        return (await GetPromotionAsync(target.Id, ct))!;
    }

    /// <summary>
    /// Throws NotFoundException for an unknown id; otherwise the domain object records the archive
    /// using ctx.
    /// </summary>
    public async Task ArchivePromotionAsync(Guid id, OpContext ctx, CancellationToken ct)
    {
        ctx.Require(Permission.ManagePromotions);
        Promotion promotion = await _db.Promotions.Include(p => p.Rules).ThenInclude(r => r.DayRule).ThenInclude(d => d!.Slots).SingleOrDefaultAsync(x => x.Id == id, ct)
                              ?? throw new NotFoundException(nameof(Promotion), id);
        promotion.Archive(ctx);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Creates coupons for one promotion, either from explicit codes or from a generated batch, and
    /// returns each new coupon's id and code.
    /// </summary>
    public async Task<IReadOnlyList<GenerateCouponsResult>> GenerateCouponsAsync(GenerateCouponsRequest request, OpContext ctx, CancellationToken ct)
    {
        ctx.Require(Permission.ManagePromotions);
        _db.Entry(ctx.User).State = EntityState.Unchanged;
        Promotion promotion = await _db.Promotions.Include(p => p.Rules).ThenInclude(r => r.DayRule).ThenInclude(d => d!.Slots).SingleOrDefaultAsync(x => x.Id == request.PromotionId, ct) ?? throw new NotFoundException(nameof(Promotion), request.PromotionId);
        IReadOnlyList<string> codes;
        // Explicit codes take precedence over Quantity. If neither is given, a
        // DomainValidationException is thrown.
        if (request.Codes is { Count: > 0 })
        {
            codes = request.Codes;
        }
        else if (request.Quantity > 0)
        {
            // The prefix keeps only the letters and digits of the promotion name, uppercased; for
            // example "Yaz 2x1!" becomes "YAZ2X1".
            string prefix = string.Concat(promotion.Name.Where(char.IsLetterOrDigit)).ToUpperInvariant();
            if (prefix.Length == 0)
            {
                // This fallback is used when the name has no letters or digits.
                prefix = "PM";
            }
            codes = CouponCodeGenerator.GenerateBatch(prefix, request.Quantity);
        }
        else
        {
            throw new DomainValidationException("Üretilecek kod listesi veya adet belirtilmelidir.");
        }
        // The check adds the number of new codes to promotion.Coupons.Count and runs before any
        // coupon is created or saved.
        _services.GetRequiredService<ServerLicense>().RequireCapacity(LicenseOverflow.MaxCouponsPerPromotion, promotion.Coupons.Count + codes.Count);
        // Every coupon in the batch shares the same use limit, validity window and batch label.
        List<PromotionCoupon> coupons = codes.Select(c => new PromotionCoupon(promotion.Id, c, request.MaxUses, request.ValidFrom, request.ValidTo, request.BatchLabel, ctx)).ToList();
        _db.Coupons.AddRange(coupons);
        await _db.SaveChangesAsync(ct);
        return coupons.Select(c => new GenerateCouponsResult(c.Id, c.Code)).ToList();
    }

    /// <summary>
    /// Returns the promotion's coupons newest first. An unknown promotion id gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CouponListItemDto>> ListCouponsAsync(Guid promotionId, CancellationToken ct)
    {
        List<CouponListItemDto> items = (await _db.Coupons
                .AsNoTracking()
                .Where(c => c.PromotionId == promotionId)
                .OrderByDescending(c => c.CreatedAtUtc)
                .ToListAsync(ct))
            .Select(c => new CouponListItemDto(c.Id, c.Code, c.MaxUses, c.UseCount, c.ValidFrom, c.ValidTo, c.IsActive, c.BatchLabel, c.CreatedAtUtc))
            .ToList();
        return items;
    }

    /// <summary>
    /// Activating a coupon fails when its promotion is archived; deactivating one has no such
    /// check.
    /// </summary>
    public async Task SetCouponActiveAsync(Guid couponId, bool isActive, OpContext ctx, CancellationToken ct)
    {
        ctx.Require(Permission.ManagePromotions);
        PromotionCoupon coupon = await _db.Coupons.SingleOrDefaultAsync(c => c.Id == couponId, ct) ?? throw new NotFoundException(nameof(PromotionCoupon), couponId);
        if (isActive)
        {
            // SingleAsync throws if the coupon's promotion row no longer exists.
            promotionFromArchived(coupon.PromotionId, await _db.Promotions.SingleAsync(p => p.Id == coupon.PromotionId, ct));
            coupon.Activate();
        }
        else
        {
            coupon.Deactivate();
        }
        await _db.SaveChangesAsync(ct);
        // Throws when the promotion has an archive timestamp; otherwise it does nothing.
        static void promotionFromArchived(Guid _, Promotion promotion)
        {
            if (promotion.ArchivedAtUtc.HasValue)
            {
                throw new DomainValidationException("Arşivli bir kampanyanın kuponu etkinleştirilemez.");
            }
        }
    }

    /// <summary>Kasiyer tarafı kupon doğrulama (normalize edilmiş kodla sorgu).</summary>
    public async Task<CouponValidationResponse> ValidateCouponAsync(string code, CancellationToken ct)
    {
        // Rejecting a malformed code up front avoids a database query.
        if (!PromotionCoupon.IsValidCode(code))
        {
            return new CouponValidationResponse(false, "Geçersiz kupon kodu biçimi.", null, null);
        }
        // The code is trimmed and uppercased, and every character that is not a letter or digit
        // becomes '-', so "  yaz_25 " is looked up as "YAZ-25".
        string normalized = string.Concat((code ?? string.Empty).Trim().ToUpperInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-'));
        // If more than one coupon stores the same code, the first match is used.
        PromotionCoupon? coupon = await _db.Coupons
            .AsNoTracking()
            .Where(c => c.Code == normalized)
            .FirstOrDefaultAsync(ct);
        if (coupon is null)
        {
            return new CouponValidationResponse(false, "Kupon bulunamadı.", null, null);
        }
        // A null verdict means the coupon passes the activity, date-window and use-count checks;
        // any other value is returned as the reason for rejection.
        string? verdict = Galvotec.Pos.Core.Promotions.PromotionCoupon.ValidationMessage(coupon.IsActive, coupon.ValidFrom, coupon.ValidTo, coupon.MaxUses, coupon.UseCount, DateTimeOffset.UtcNow);
        if (verdict is not null)
        {
            return new CouponValidationResponse(false, verdict, coupon.Id, null);
        }
        Promotion? promotion = await _db.Promotions.AsNoTracking().SingleOrDefaultAsync(p => p.Id == coupon.PromotionId, ct);
        // A missing promotion gets the same rejection message as an archived one.
        if (promotion is null || promotion.ArchivedAtUtc is not null)
        {
            return new CouponValidationResponse(false, "Kuponun bağlı olduğu kampanya arşivlenmiş.", coupon.Id, null);
        }
        return new CouponValidationResponse(true, null, coupon.Id, PromotionMapping.ToDto(promotion));
    }

    /// <summary>
    /// Turns off one promotion on an order and records a reason.
    /// </summary>
    public Task SuppressPromotionAsync(Guid orderId, SuppressPromotionRequest request, OpContext ctx, CancellationToken ct)
    {
        return MutateOrderAsync(
            orderId,
            async (order, opContext) =>
            {
                // The name is taken from the order's applied promotions first, so a promotion that
                // is already applied needs no lookup.
                string? name = order.AppliedPromotions.FirstOrDefault(a => a.PromotionId == request.PromotionId)?.Name;
                if (name is null)
                {
                    // Throws NotFoundException when the promotion is neither on the order nor
                    // stored.
                    name = await Promotions.AsNoTracking().Where(p => p.Id == request.PromotionId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? throw new NotFoundException(nameof(Promotion), request.PromotionId);
                }
                order.SuppressPromotion(request.PromotionId, name, request.Reason, opContext);
            },
            ctx,
            Permission.OverridePromotions,
            ct);
    }

    public Task SetStaffDiscountAsync(Guid orderId, StaffDiscountRequest request, OpContext ctx, CancellationToken ct)
    {
        return MutateOrderAsync(
            orderId,
            async (order, opContext) =>
            {
                // Only an active user can be named as staff; an inactive or unknown id throws
                // NotFoundException.
                var staff = await _db.Users
                                .AsNoTracking()
                                .Where(u => u.Id == request.StaffUserId && u.IsActive)
                                .Select(u => new { u.Id, u.Name })
                                .FirstOrDefaultAsync(ct)
                            ?? throw new NotFoundException(nameof(User), request.StaffUserId);
                order.SetStaffDiscount(staff.Id, staff.Name, opContext);
            },
            ctx,
            Permission.OverridePromotions,
            ct);
    }

    public Task SetManualDiscountAsync(Guid orderId, ManualDiscountRequest request, OpContext ctx, CancellationToken ct)
    {
        // The callback does no async work, so it returns a completed task after applying the
        // manual discount with the outer ctx.
        return MutateOrderAsync(orderId, (order, _) =>
        {
            ctx.Require(Permission.OverridePromotions);
            order.SetManualDiscount(request.Type, request.Value, request.ReasonCode, ctx);
            return Task.CompletedTask;
        }, ctx, Permission.OverridePromotions, ct);
    }

    public Task SetLoyaltyMemberAsync(Guid orderId, LoyaltyMemberPromotionRequest request, OpContext ctx, CancellationToken ct)
    {
        return MutateOrderAsync(orderId, async (order, opContext) =>
        {
            // The member is looked up by QR token, and the order stores a label made of the
            // display name followed by the masked phone in parentheses.
            var member = await _services.GetRequiredService<LoyaltyService>().LookupAsync(request.QrToken, ct);
            order.SetLoyaltyMember(member.DisplayName + " (" + member.MaskedPhone + ")", opContext);
        }, ctx, Permission.OverridePromotions, ct);
    }

    /// <summary>
    /// Reruns promotion evaluation on an order.
    /// </summary>
    public async Task RecalculatePromotionsAsync(Guid orderId, OpContext ctx, CancellationToken ct)
    {
        await MutateOrderAsync(
            orderId,
            async (order, opContext) =>
            {
                opContext.Require(Permission.OverridePromotions);
                // A frozen order is unfrozen before evaluation, so the hook works on an order
                // whose promotions can change.
                if (order.PromotionsFrozen)
                {
                    order.UnfreezePromotions(opContext);
                }
                _services.GetRequiredService<ServerLicense>().RequireModule(LicenseModule.Promosyon);
                // Evaluation uses the time from the operation context rather than the clock, tying
                // the result to that operation.
                await _services.GetRequiredService<PromotionSaveHook>().EvaluateAsync(_db, order, opContext.Now, ct);
            },
            ctx,
            Permission.OverridePromotions,
            ct);
    }
}
