using System.Text.Json;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Orders;

/// <summary>Kampanya durumu ve süreye göre ücretlendirilen satırlar.</summary>
public sealed partial class Order
{
    // ---- Kampanyalar ----

    /// <summary>Sepet kampanyası tutarı (pozitif); <see cref="DiscountAmount"/> içindedir.</summary>
    public decimal PromotionDiscountAmount { get; private set; }
    public Guid? PromotionBasketId { get; private set; }
    public string? PromotionBasketLabel { get; private set; }

    /// <summary>Uygulanan kampanya defteri (<see cref="PromotionJson"/>); kampanya yoksa null.</summary>
    public string? AppliedPromotionsJson { get; private set; }
    public DateTimeOffset? PromotionsEvaluatedAt { get; private set; }

    /// <summary>İlk ödemede ya da kapanışta dolar; donmuş siparişte kampanyalar yeniden hesaplanmaz.</summary>
    public DateTimeOffset? PromotionsFrozenAt { get; private set; }

    public string? CouponCode { get; private set; }
    public Guid? CouponPromotionId { get; private set; }
    public string? LoyaltyMemberRef { get; private set; }
    public Guid? StaffDiscountUserId { get; private set; }
    public string? StaffDiscountUserName { get; private set; }
    public Guid? StaffDiscountApprovedByUserId { get; private set; }

    /// <summary>Bu siparişte kaldırılan kampanyalar (<see cref="SuppressedPromotion"/> listesi).</summary>
    public string? SuppressedPromotionsJson { get; private set; }

    public bool PromotionsFrozen => PromotionsFrozenAt is not null;

    public IReadOnlyList<AppliedPromotion> AppliedPromotions => PromotionJson.ReadApplied(AppliedPromotionsJson);

    /// <summary>Satır kampanyaları + sepet kampanyası.</summary>
    public decimal PromotionTotal => ActiveLines.Sum(l => l.PromotionDiscountAmount) + PromotionDiscountAmount;

    public IReadOnlyList<SuppressedPromotion> SuppressedPromotions
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SuppressedPromotionsJson)) return Array.Empty<SuppressedPromotion>();
            try
            {
                return JsonSerializer.Deserialize<List<SuppressedPromotion>>(SuppressedPromotionsJson, PromotionJson.Options) ?? [];
            }
            catch (JsonException)
            {
                return Array.Empty<SuppressedPromotion>();
            }
        }
    }

    /// <summary>
    /// Kampanya değerlendirmesini siparişe yazar: satır kampanyaları satırlara, sepet kampanyası
    /// siparişe; uygulanan defter saklanır ve tutarlar yeniden hesaplanır.
    /// </summary>
    public void ApplyPromotions(PromotionEvaluation evaluation, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        RequireEditable();
        if (PromotionsFrozen) throw new DomainException(ErrorCodes.PromotionFrozen);
        var byLine = evaluation.Lines.GroupBy(l => l.LineId).ToDictionary(g => g.Key, g => g.First());
        foreach (var line in _lines)
        {
            line.SetPromotion(line.IsVoided ? null : byLine.GetValueOrDefault(line.Id));
        }

        PromotionDiscountAmount = Math.Max(0m, MoneyMath.Round(evaluation.BasketAmount));
        PromotionBasketId = PromotionDiscountAmount > 0m ? evaluation.BasketPromotionId : null;
        PromotionBasketLabel = PromotionDiscountAmount > 0m ? Cut(evaluation.BasketLabel, 120) : null;
        AppliedPromotionsJson = evaluation.Applied.Count > 0 ? PromotionJson.WriteApplied(evaluation.Applied) : null;
        PromotionsEvaluatedAt = at;
        Recalculate();
        UpdatedAt = at;
    }

    /// <summary>Kupon kodu ve bağlı kampanya; null kuponu kaldırır.</summary>
    public void SetCoupon(string? code, Guid? promotionId, OpContext ctx)
    {
        RequireEditable();
        CouponCode = OptionalText(code?.ToUpperInvariant(), 40);
        CouponPromotionId = CouponCode is null ? null : promotionId;
        Touch(ctx);
    }

    public void SetLoyaltyMember(string? memberRef, OpContext ctx)
    {
        RequireEditable();
        LoyaltyMemberRef = OptionalText(memberRef, 100);
        Touch(ctx);
    }

    /// <summary>Personel indirimi için personel; null kaldırır. Onaylayan yönetici kaydedilir.</summary>
    public void SetStaffDiscount(Guid? staffUserId, string? staffName, OpContext ctx)
    {
        RequireEditable();
        StaffDiscountUserId = staffUserId;
        StaffDiscountUserName = staffUserId is null ? null : OptionalText(staffName, 60);
        StaffDiscountApprovedByUserId = staffUserId is null ? null : ctx.Approver?.UserId;
        Touch(ctx);
    }

    /// <summary>Kampanyayı bu siparişte kaldırır; aynı kampanya iki kez kaydedilmez.</summary>
    public void SuppressPromotion(Guid promotionId, string? name, string? reason, OpContext ctx)
    {
        RequireEditable();
        var list = SuppressedPromotions.ToList();
        if (list.Any(s => s.PromotionId == promotionId)) return;
        list.Add(new SuppressedPromotion(promotionId, OptionalText(name, 120), OptionalText(reason, 200), Cut(ctx.UserName, 60), ctx.Now));
        SuppressedPromotionsJson = JsonSerializer.Serialize(list, PromotionJson.Options);
        Touch(ctx);
    }

    public void RestoreSuppressedPromotion(Guid promotionId, OpContext ctx)
    {
        RequireEditable();
        var list = SuppressedPromotions.Where(s => s.PromotionId != promotionId).ToList();
        SuppressedPromotionsJson = list.Count == 0 ? null : JsonSerializer.Serialize(list, PromotionJson.Options);
        Touch(ctx);
    }

    public void UnfreezePromotions(OpContext ctx)
    {
        RequireEditable();
        PromotionsFrozenAt = null;
        Touch(ctx);
    }

    // ---- Süreye göre ücret ----

    /// <summary>
    /// Süre ücreti satırı ekler ve sayacı başlatır; siparişte açık sayaç varken ikincisi başlamaz.
    /// Satır en az birim sayısıyla başlar.
    /// </summary>
    public OrderLine StartTimeCharge(OrderLineDraft draft, TimeChargeRule rule, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(rule);
        RequireEditable();
        rule.Validate();
        if (_lines.Any(l => l.HasOpenTimeCharge)) throw new DomainException(ErrorCodes.TimeChargeAlreadyRunning);
        var line = AddLine(draft with { Quantity = rule.MinimumUnits }, ctx);
        line.AttachTimeCharge(new LineTimeCharge(rule, ctx.Now));
        Recalculate();
        return line;
    }

    public void PauseTimeCharge(OrderLine line, OpContext ctx) => ChangeTimeCharge(line, ctx, t => t.Pause(ctx.Now));

    public void ResumeTimeCharge(OrderLine line, OpContext ctx) => ChangeTimeCharge(line, ctx, t => t.Resume(ctx.Now));

    public void StopTimeCharge(OrderLine line, OpContext ctx) => ChangeTimeCharge(line, ctx, t => t.Stop(ctx.Now));

    /// <summary>Başlangıcı düzeltir; sebep zorunludur.</summary>
    public void AdjustTimeChargeStart(OrderLine line, DateTimeOffset startedAt, string reason, OpContext ctx)
    {
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        ChangeTimeCharge(line, ctx, t => t.AdjustStart(startedAt, ctx.UserId, why, ctx.Now));
    }

    /// <summary>Açık (çalışan ya da duraklatılmış) tüm sayaçları durdurur.</summary>
    public void StopAllTimeCharges(OpContext ctx)
    {
        foreach (var line in _lines.Where(l => l.HasOpenTimeCharge && !l.IsSettled))
        {
            line.TimeCharge!.Stop(ctx.Now);
            line.RefreshTimeCharge(ctx.Now);
        }

        Recalculate();
    }

    /// <summary>Sayaçlı satırların miktarını geçen süreye göre günceller; değiştiyse true.</summary>
    public bool RefreshTimeCharges(DateTimeOffset now)
    {
        if (!IsEditable) return false;
        var changed = false;
        foreach (var line in _lines) changed |= line.RefreshTimeCharge(now);
        if (changed) Recalculate();
        return changed;
    }

    private void ChangeTimeCharge(OrderLine line, OpContext ctx, Action<LineTimeCharge> change)
    {
        ArgumentNullException.ThrowIfNull(line);
        RequireEditable();
        var own = EditableLine(line.Id);
        if (own.TimeCharge is null) throw new DomainException(ErrorCodes.TimeChargeState);
        change(own.TimeCharge);
        own.RefreshTimeCharge(ctx.Now);
        Recalculate();
        Touch(ctx);
    }
}

/// <summary>Bir siparişte kaldırılan kampanya: kim, ne zaman, neden.</summary>
public sealed record SuppressedPromotion(Guid PromotionId, string? Name, string? Reason, string UserName, DateTimeOffset At);
