/*
 * Holds one order line with its modifier snapshots, and Recalculate derives GrossAmount,
 * DiscountAmount and TotalAmount from quantity, unit price, modifier deltas, a complimentary flag,
 * a manual percent or amount discount, and a promotion discount. SetPromotion, RefreshTimeCharge
 * and the internal setters do not recompute amounts, so Recalculate has to run after them.
 * SplitOff moves part of the quantity into a new line, dividing amount discounts and promotions
 * between both lines before recalculating each. An optional LineTimeCharge drives the quantity of
 * time-billed lines.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Sipariş satırı — yalnızca <see cref="Order"/> aggregate'i üzerinden değiştirilir; tutarlar
/// <see cref="Recalculate"/> ile hesaplanır.
/// </summary>
public sealed class OrderLine : Entity
{
    private readonly List<OrderLineModifier> _modifiers = new();

    private OrderLine()
    {
        ProductName = string.Empty;
        AddedByName = string.Empty;
    }

    internal OrderLine(Guid orderId, OrderLineDraft draft, Guid userId, string userName, DateTimeOffset now)
    {
        OrderId = orderId;
        ProductId = draft.ProductId;
        ProductName = draft.ProductName;
        PortionId = draft.PortionId;
        PortionName = draft.PortionName;
        // The unit price is rounded once here and modifier deltas are rounded in their own
        // constructor, so Recalculate works from rounded inputs.
        UnitPrice = MoneyMath.Round(draft.UnitPrice);
        TaxRatePercent = draft.TaxRatePercent;
        Quantity = draft.Quantity;
        Note = string.IsNullOrWhiteSpace(draft.Note) ? null : draft.Note.Trim();
        GuestNo = draft.GuestNo;
        KitchenStation = draft.KitchenStation;
        ExtraStations = draft.ExtraStations;
        Status = LineStatus.Added;
        AddedByUserId = userId;
        AddedByName = userName;
        AddedAt = now;
        foreach (var mod in draft.Modifiers)
        {
            _modifiers.Add(new OrderLineModifier(Id, mod.ModifierId, mod.Name, mod.Kind, mod.PriceDelta));
        }
    }

    public Guid OrderId { get; internal set; }

    /// <summary>Sipariş içindeki satır sıra numarası.</summary>
    public int LineNo { get; internal set; }

    public Guid ProductId { get; private set; }

    public string ProductName { get; private set; }

    /// <summary>Seçilen porsiyon; ürün porsiyonsuz ise null.</summary>
    public Guid? PortionId { get; private set; }

    public string? PortionName { get; private set; }

    public decimal UnitPrice { get; private set; }

    public decimal TaxRatePercent { get; private set; }

    public decimal Quantity { get; internal set; }

    public string? Note { get; internal set; }

    public int? GuestNo { get; internal set; }

    public string? KitchenStation { get; private set; }

    public string? ExtraStations { get; private set; }

    public LineStatus Status { get; internal set; }

    public IReadOnlyList<OrderLineModifier> Modifiers => _modifiers;

    public Guid AddedByUserId { get; private set; }

    public string AddedByName { get; private set; }

    public DateTimeOffset AddedAt { get; private set; }

    /// <summary>Mutfak istasyonlarına gönderilme zamanı.</summary>
    public DateTimeOffset? SentAt { get; internal set; }

    public bool IsComplimentary { get; internal set; }

    public string? CompReason { get; internal set; }

    public Guid? CompByUserId { get; internal set; }

    public DiscountKind? DiscountKind { get; internal set; }

    public decimal DiscountValue { get; internal set; }

    public string? DiscountReason { get; internal set; }

    public Guid? DiscountByUserId { get; internal set; }

    public string? VoidReason { get; internal set; }

    public Guid? VoidedByUserId { get; internal set; }

    public string? VoidedByName { get; internal set; }

    public DateTimeOffset? VoidedAt { get; internal set; }

    public Guid? VoidApprovedByUserId { get; internal set; }

    public Guid? SettledByPaymentId { get; internal set; }

    public decimal GrossAmount { get; private set; }

    public decimal DiscountAmount { get; private set; }

    public decimal TotalAmount { get; private set; }

    public bool IsVoided => Status == LineStatus.Voided;

    public bool IsSent => Status is LineStatus.SentToKitchen or LineStatus.Preparing or LineStatus.Ready or LineStatus.Served;

    public bool IsSettled => SettledByPaymentId is not null;

    public decimal ModifiersTotal => _modifiers.Sum(m => m.PriceDelta);

    internal void Recalculate()
    {
        if (IsVoided)
        {
            // A voided line still gets its gross amount, but its discount and total are zero and
            // any promotion is dropped.
            GrossAmount = MoneyMath.Round(Quantity * (UnitPrice + ModifiersTotal));
            DiscountAmount = 0;
            TotalAmount = 0;
            ClearPromotion();
            return;
        }

        // Example: 2 × (50 + a 5 modifier delta) gives a gross of 110.
        GrossAmount = MoneyMath.Round(Quantity * (UnitPrice + ModifiersTotal));
        if (IsComplimentary)
        {
            // A complimentary line is discounted by its whole gross; WithPromotion then adds no
            // promotion on top.
            DiscountAmount = GrossAmount;
        }
        else if (DiscountKind == Contracts.DiscountKind.Percent)
        {
            DiscountAmount = MoneyMath.Percent(GrossAmount, DiscountValue);
        }
        else if (DiscountKind == Contracts.DiscountKind.Amount)
        {
            // An amount discount is capped at the gross, so a 150 discount on a 110 line yields
            // 110.
            DiscountAmount = Math.Min(MoneyMath.Round(DiscountValue), GrossAmount);
        }
        else
        {
            DiscountAmount = 0;
        }

        // The promotion is limited to what the manual discount leaves. With a gross of 110 and a
        // manual discount of 20, a promotion of 100 is cut to 90, and the total becomes 0.
        DiscountAmount = WithPromotion(DiscountAmount);
        TotalAmount = GrossAmount - DiscountAmount;
    }

    internal OrderLine SplitOff(decimal quantity)
    {
        var draft = new OrderLineDraft(
            ProductId, ProductName, PortionId, PortionName, UnitPrice, TaxRatePercent, quantity,
            _modifiers.Select(m => new OrderLineModifierDraft(m.ModifierId, m.Name, m.Kind, m.PriceDelta)).ToList(),
            Note, GuestNo, KitchenStation, ExtraStations);

        // The new line keeps the original adder and add time, status, sent time, and comp and
        // discount settings. It gets no time charge, void, settlement or line number data, and its
        // DiscountValue is set below.
        var copy = new OrderLine(OrderId, draft, AddedByUserId, AddedByName, AddedAt)
        {
            Status = Status,
            SentAt = SentAt,
            IsComplimentary = IsComplimentary,
            CompReason = CompReason,
            CompByUserId = CompByUserId,
            DiscountKind = DiscountKind,
            DiscountReason = DiscountReason,
            DiscountByUserId = DiscountByUserId,
        };

        // An amount discount is split using the remaining and split-off quantities as weights; 30
        // off on 3 units, splitting 1, allocates 30 with weights 2 and 1. Other kinds copy the
        // value unchanged, since a percent already scales with each line's gross.
        if (DiscountKind == Contracts.DiscountKind.Amount) 
        {
            var shares = MoneyMath.AllocateByWeights(DiscountValue, new[] { Quantity - quantity, quantity });
            DiscountValue = shares[0];
            copy.DiscountValue = shares[1];
        }
        else 
        {
            copy.DiscountValue = DiscountValue;
        }

        // Must run before Quantity is reduced, because the promotion split reads the original
        // Quantity for its weights and gift share.
        SplitPromotionInto(copy, quantity);

        Quantity = MoneyMath.RoundQuantity(Quantity - quantity);
        // Both lines are recomputed so their amounts match the new quantities and split discounts.
        Recalculate();
        copy.Recalculate();
        return copy;
    }

    public LineTimeCharge? TimeCharge { get; private set; }

    public bool IsTimeCharge => TimeCharge is not null;

    public bool HasOpenTimeCharge => TimeCharge is { IsOpen: true } && !IsVoided;

    internal void AttachTimeCharge(LineTimeCharge timeCharge)
    {
        TimeCharge = timeCharge;
        // Attaching a time charge marks the line Served at once.
        Status = LineStatus.Served;
    }

    /// <summary>Miktarı geçen süreye göre günceller; değiştiyse true döner.</summary>
    internal bool RefreshTimeCharge(DateTimeOffset now)
    {
        // Lines without a time charge, and voided or settled lines, keep their quantity regardless
        // of elapsed time.
        if (TimeCharge is null || IsVoided || IsSettled) return false;
        var units = TimeCharge.Units(now);
        if (units == Quantity) return false;
        // Only Quantity changes here; the amounts stay as they were until Recalculate runs.
        Quantity = units;
        return true;
    }

    public decimal PromotionDiscountAmount { get; private set; }

    public Guid? PromotionId { get; private set; }

    public string? PromotionLabel { get; private set; }

    public decimal PromotionGiftQuantity { get; private set; }

    public bool AddedByPromotion { get; private set; }

    /// <summary>Promosyon hariç manuel indirim tutarı.</summary>
    public decimal ManualDiscountAmount => DiscountAmount - PromotionDiscountAmount;

    /// <summary>Promosyon indirimini GrossAmount - manuel indirim ile sınırlar ve toplam indirimi döndürür.</summary>
    internal decimal WithPromotion(decimal manualDiscount)
    {
        // Comp already discounts the full gross, so any promotion is dropped.
        if (IsComplimentary)
        {
            ClearPromotion();
            return manualDiscount;
        }
        var max = Math.Max(0, GrossAmount - manualDiscount);
        // The clamp overwrites the stored amount. A cut made here stays even if the manual
        // discount later shrinks, until SetPromotion sets the amount again.
        PromotionDiscountAmount = Math.Clamp(MoneyMath.Round(PromotionDiscountAmount), 0, max);
        // With neither a discount nor a gift left, the promotion id and label are dropped as well.
        if (PromotionDiscountAmount == 0 && PromotionGiftQuantity == 0)
        {
            PromotionId = null;
            PromotionLabel = null;
        }
        // The gift cap follows quantity decreases, such as after a split or a time-charge refresh.
        if (PromotionGiftQuantity > Quantity) PromotionGiftQuantity = Quantity;
        return manualDiscount + PromotionDiscountAmount;
    }

    internal void ClearPromotion()
    {
        PromotionDiscountAmount = 0;
        PromotionGiftQuantity = 0;
        PromotionId = null;
        PromotionLabel = null;
    }

    internal void SetPromotion(Promotions.LinePromotion? promotion)
    {
        // A promotion with neither a positive amount nor a positive gift counts as none.
        if (promotion is null || (promotion.Amount <= 0 && promotion.GiftQuantity <= 0))
        {
            ClearPromotion();
            return;
        }
        PromotionId = promotion.PromotionId;
        // Labels longer than 120 characters keep their first 120.
        PromotionLabel = promotion.Label.Length <= 120 ? promotion.Label : promotion.Label[..120];
        PromotionDiscountAmount = MoneyMath.Round(promotion.Amount);
        // The gift can't exceed the line's current quantity.
        PromotionGiftQuantity = MoneyMath.RoundQuantity(Math.Min(promotion.GiftQuantity, Quantity));
    }

    internal void MarkAddedByPromotion() => AddedByPromotion = true;

    internal (decimal Amount, Guid? Id, string? Label, decimal Gift) PromotionSnapshot()
        => (PromotionDiscountAmount, PromotionId, PromotionLabel, PromotionGiftQuantity);

    /// <summary>
    /// Values are put back as stored, without the rounding and capping that SetPromotion applies.
    /// </summary>
    internal void RestorePromotion((decimal Amount, Guid? Id, string? Label, decimal Gift) s)
    {
        PromotionDiscountAmount = s.Amount;
        PromotionId = s.Id;
        PromotionLabel = s.Label;
        PromotionGiftQuantity = s.Gift;
    }

    private void SplitPromotionInto(OrderLine copy, decimal quantity)
    {
        copy.AddedByPromotion = AddedByPromotion;
        // AddedByPromotion is copied even when there is no promotion value to split.
        if (PromotionDiscountAmount == 0 && PromotionGiftQuantity == 0) return;
        // The amount is divided with the same quantity weights as a manual amount discount.
        var shares = MoneyMath.AllocateByWeights(PromotionDiscountAmount, new[] { Quantity - quantity, quantity });
        copy.PromotionId = PromotionId;
        copy.PromotionLabel = PromotionLabel;
        copy.PromotionDiscountAmount = shares[1];
        PromotionDiscountAmount = shares[0];
        if (PromotionGiftQuantity > 0 && Quantity > 0)
        {
            // The split-off line's gift is proportional to its quantity; gift 1 over 3 units,
            // splitting 1, gives the copy 1/3 rounded by RoundQuantity. This line's remainder
            // comes from subtraction rather than a second proportion.
            var gift = MoneyMath.RoundQuantity(PromotionGiftQuantity * quantity / Quantity);
            copy.PromotionGiftQuantity = gift;
            PromotionGiftQuantity = MoneyMath.RoundQuantity(PromotionGiftQuantity - gift);
        }
    }
}
