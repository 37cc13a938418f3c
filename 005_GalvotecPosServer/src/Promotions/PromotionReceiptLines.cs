/*
 * Turns an order line that carries promotion data into fiscal receipt lines: one line when nothing
 * is gifted, and otherwise a paid line plus a gift line, each with its own discount and label. It
 * also builds the label for the order-level discount. Every label goes through Shorten, which
 * reads the static, settable MaxLabelLength, so one setting applies to all callers.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Localization;

namespace Galvotec.Pos.Server.Promotions;

public static class PromotionReceiptLines
{
    public const string GiftLabel = "HEDİYE";
    private const int DefaultLabelWidth = 20;

    public static int MaxLabelLength { get; set; } = DefaultLabelWidth;

    /// <summary>
    /// Example: Quantity 3, gift 1, unitPrice 10, promotion discount 10, total discount 12. Then
    /// giftGross is 10 and giftDiscount is 10, which leaves paidDiscount 2 on a paid line of
    /// quantity 2, and the gift line of quantity 1 gets a 100 percent discount.
    /// </summary>
    public static IEnumerable<FiscalLine> For(OrderLine l, string name, decimal unitPrice)
    {
        // Gift quantity is capped at the line quantity, so the paid quantity below is never
        // negative.
        var gift = Math.Min(l.PromotionGiftQuantity, l.Quantity);
        var promoLabel = l.PromotionLabel ?? GiftLabel;
        if (gift <= 0)
        {
            // A discount is attached only when DiscountAmount is positive, whichever label is
            // chosen here.
            var label = l.PromotionDiscountAmount <= 0 ? ServerText.Current.PromoPrevDiscount
                : l.ManualDiscountAmount > 0 ? ServerText.Current.PromoLineCombined + promoLabel
                : promoLabel;
            yield return new FiscalLine { Name = name, Quantity = l.Quantity, UnitPrice = unitPrice, VatRate = l.TaxRatePercent, Discount = l.DiscountAmount > 0 ? FiscalAdjustment.Amount(l.DiscountAmount, Shorten(label)) : null };
            yield break;
        }
        var giftGross = MoneyMath.Round(gift * unitPrice);
        var giftDiscount = Math.Min(l.PromotionDiscountAmount, giftGross);
        // Whatever part of the line's total discount is not spent on the gift goes to the paid
        // line.
        var paidDiscount = l.DiscountAmount - giftDiscount;
        var paidQuantity = MoneyMath.RoundQuantity(l.Quantity - gift);
        // With no paid quantity left, the else branch moves any remaining discount onto the gift
        // line, capped at the gift's gross.
        if (paidQuantity > 0)
        {
            yield return new FiscalLine
            {
                Name = name,
                Quantity = paidQuantity,
                UnitPrice = unitPrice,
                VatRate = l.TaxRatePercent,
                Discount = paidDiscount > 0 ? FiscalAdjustment.Amount(paidDiscount, Shorten(l.ManualDiscountAmount > 0 ? ServerText.Current.PromoPrevDiscount : promoLabel)) : null
            };
        }
        else if (paidDiscount > 0) giftDiscount = Math.Min(giftGross, giftDiscount + paidDiscount);
        // A gift whose discount covers its whole gross is written as a 100 percent discount, not
        // as an amount.
        yield return new FiscalLine
        {
            Name = name,
            Quantity = gift,
            UnitPrice = unitPrice,
            VatRate = l.TaxRatePercent,
            Discount = giftDiscount >= giftGross ? FiscalAdjustment.Percent(100, Shorten(ServerText.Current.PromoLineGift + promoLabel)) : FiscalAdjustment.Amount(giftDiscount, Shorten(ServerText.Current.PromoLineGift + promoLabel))
        };
    }

    /// <summary>
    /// Uses the same label rules as a single order line, with the basket label standing in for the
    /// line label.
    /// </summary>
    public static string ReceiptDiscountLabel(Order order) => order.PromotionDiscountAmount <= 0 ? ServerText.Current.PromoPrevDiscount : Shorten(order.ManualDiscountAmount > 0 ? ServerText.Current.PromoLineCombined + (order.PromotionBasketLabel ?? GiftLabel) : order.PromotionBasketLabel ?? GiftLabel);

    public static string Shorten(string text)
    {
        var compact = text.Trim();
        // The floor of 4 leaves room for at least three characters plus the ellipsis.
        var max = Math.Max(4, MaxLabelLength);
        // Example: with max 20, a 25-character label keeps its first 19 characters, drops trailing
        // spaces and adds the ellipsis, for at most 20 characters.
        return compact.Length <= max ? compact : compact[..(max - 1)].TrimEnd() + "…";
    }

}
