/*
 * Builds a throwaway order from the requested lines, runs saved promotion rules and an optional
 * unsaved draft rule over it, and returns the resulting amounts, applied promotions, hints, gift
 * suggestions and a receipt preview. Data flows from the request into an in-memory order, then
 * into a promotion context, then through the engine and back onto the order. Only the final DTO
 * leaves the method. Products, tax rates, coupons and categories are read with no tracking, and no
 * order is saved.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Aktywne reguły promocyjne + podgląd. EF. Promocyjne
/// rabaty kombinują się na warstwie <see cref="Order"/> (<c>AddLine</c>).
/// </summary>
public sealed partial class PromotionService
{
    /// <summary>
    /// Podgląd reguł na dokumencie. Buduje zwykły koszyk
    /// (<see cref="Order.Open"/> + <c>AddLine</c>), zbiera
    /// <see cref="PromotionContext"/> (<see cref="PromotionContextBuilder"/>), liczy
    /// <see cref="PromotionEngine"/> i nakłada rabaty
    /// (<see cref="Order.ApplyPromotions"/>). Efekt do 42 znaków przez <see cref="FiscalReceiptMapper"/>.
    /// Bez stanu i bez zapisu.
    /// </summary>
    public async Task<PromotionPreviewDto> PreviewAsync(
        PromotionPreviewRequest request, CancellationToken ct)
    {
        // Reguła robocza nie jest zapisana — podgląd z nią wymaga ManageCampaigns. Nic nie trafia do DB.
        var op = await contexts.CreateAsync(ae.r0r(166820), false, ct);
        // The permission check runs after the operator context is created but before any query, so
        // a caller without ManageCampaigns gets no data from a draft preview.
        if (request.Draft is not null)
        {
            op.Require(Permission.ManageCampaigns);
        }

        // This single instant is used for the order date, for each line without its own AddedAt,
        // for rule evaluation and for applying promotions.
        var at = request.At ?? clock.Now;
        var orderType = request.OrderType;
        var openOp = new OpContext(Guid.Empty, ae.r0r(4955), [Permission.OrderCreate], at);
        // Dine-in orders and customer-flagged previews get fresh random ids, so conditions that
        // only test whether a table or customer is present can match. The order number is 0 and
        // the guest count is 1.
        var order = Order.Open(new OrderOpenSpec(
            0,
            DateOnly.FromDateTime(at.DateTime),
            orderType,
            orderType == OrderType.DineIn ? Guid.NewGuid() : null,
            orderType == OrderType.DineIn ? ae.r0r(4955) : null,
            1, request.Customer ? Guid.NewGuid() : null,
            request.Customer ? ae.r0r(7996) : null,
            orderType == OrderType.Delivery ? ae.r0r(4955) : null,
            orderType == OrderType.Channel ? ae.r0r(4955) : null,
            null, null, null, ae.r0r(64972)), openOp);

        // Produkty i ich podatki: cena = podana, porcja lub produkt, bez modyfikatorów.
        var productIds = request.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Portions are loaded together with products because the portion is chosen per line
        // without another query. A requested id with no product here fails at the first line that
        // uses it.
        var products = await db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        // A product whose tax rate is missing from the result gets the default value of the rate
        // type through GetValueOrDefault.
        var taxIds = products.Values.Select(p => p.TaxRateId).Distinct().ToList();
        var taxRates = await db.TaxRates.AsNoTracking()
            .Where(t => taxIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);

        foreach (var src in request.Lines)
        {
            var product = products.GetValueOrDefault(src.ProductId)
                ?? throw new NotFoundException(ae.r0r(104491), src.ProductId);
            var pid = src.PortionId;
            // A given portion id that is not on the product yields null, and the line falls back
            // to the product price with no portion. With no id, the portion with the lowest
            // SortOrder is used.
            var portion = pid.HasValue
                ? product.Portions.FirstOrDefault(x => x.Id == pid.Value)
                : product.Portions.OrderBy(x => x.SortOrder).FirstOrDefault();
            // Example: no request price and a portion priced 12.50 gives 12.50. No request price
            // and no portion gives product.Price.
            var unitPrice = src.UnitPrice ?? portion?.Price ?? product.Price;
            var lineOp = new OpContext(Guid.Empty, ae.r0r(4955), [Permission.OrderCreate],
                src.AddedAt ?? at);
            order.AddLine(new OrderLineDraft(
                product.Id, product.Name, portion?.Id, portion?.Name,
                unitPrice, taxRates.GetValueOrDefault(product.TaxRateId),
                src.Quantity, [], null, null,
                KitchenStation: product.KitchenStation), lineOp);
        }

        // Reguły: zapisane aktywne + ewentualna robocza (traktowana jak aktywna).
        // OnlyDraft: tylko robocza.
        var setup = await cache.GetAsync(db, ct);
        // ToList always makes a new list, so adding the draft never changes the cached
        // setup.Rules. With OnlyDraft and no draft, nothing is evaluated.
        var rules = request.OnlyDraft
            ? new List<PromotionRule>()
            : setup.Rules.ToList();
        Guid? draftId = null;
        if (request.Draft is not null)
        {
            // A new id on each call keeps the draft from matching a saved rule. The draft is
            // forced active so the engine considers it.
            draftId = Guid.NewGuid();
            var draftRule = PromotionMapping.ToRule(request.Draft, draftId.Value) with { IsActive = true };
            // All validation errors are joined into one exception, and an invalid draft is never
            // evaluated.
            var errors = PromotionRuleValidator.Validate(draftRule);
            if (errors.Count > 0)
            {
                throw new DomainException(ae.r0r(27061), string.Join(ae.r0r(99666), errors));
            }
            rules.Add(draftRule);
        }

        // Kupon z requestu — szukamy wśród zapisanych, a gdy go brak, a robocza wymaga kuponu, przypinamy ją.
        Guid? couponPromotionId = null;
        if (!string.IsNullOrWhiteSpace(request.CouponCode))
        {
            // A saved coupon wins over the draft. An unknown code leaves no coupon promotion
            // unless the draft requires a coupon.
            var code = PromotionCoupon.Normalize(request.CouponCode);
            var coupon = await Coupons.AsNoTracking().FirstOrDefaultAsync(c => c.Code == code, ct);
            couponPromotionId = coupon?.PromotionId
                ?? (request.Draft?.RequiresCoupon == true ? draftId : null);
        }

        // Kategorie produktów — przez źródło danych, a nie DbContext.Products.
        var productCategories = await cache.CategoriesAsync(db, productIds, ct);

        // The order-derived context is copied with the request's flags, so those conditions come
        // from the request.
        var promoContext = PromotionContextBuilder.ForOrder(order, productCategories, at) with
        {
            BranchCode = setup.BranchCode,
            CouponPromotionId = couponPromotionId,
            CouponCode = request.CouponCode,
            HasStaff = request.Staff,
            IsLoyaltyMember = request.LoyaltyMember,
            HasCustomer = request.Customer,
            CustomerPreviousOrders = request.CustomerPreviousOrders,
        };
        var evaluation = PromotionEngine.Evaluate(rules, promoContext, setup.Options);
        // Promotions are applied at the same instant the engine evaluated them for.
        order.ApplyPromotions(evaluation, at);

        // Mapped after ApplyPromotions, so the receipt already shows the discounts.
        var receipt = FiscalReceiptMapper.Map(order);
        var lineNames = order.Lines.ToDictionary(l => l.Id, l => l.ProductName);
        // A gift product missing from the database gets a fallback name built from its id in N
        // format.
        var giftNames = await db.Products.AsNoTracking()
            .Where(p => evaluation.GiftSuggestions.Select(g => g.ProductId).Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Adding back the promotion discounts gives the amount before promotions. Example: a
        // subtotal of 90 with 10 in promotion discounts reports 100.
        return new PromotionPreviewDto(
            order.Subtotal + order.ActiveLines.Sum(l => l.PromotionDiscountAmount),
            order.PromotionTotal,
            order.TotalAmount,
            [.. order.ActiveLines.OrderBy(l => l.LineNo).Select(l => new PreviewLineDto(
                l.Id, l.ProductName, l.Quantity, l.UnitPrice,
                l.GrossAmount, l.DiscountAmount, l.TotalAmount,
                l.PromotionLabel, l.PromotionGiftQuantity))],
            [.. evaluation.Applied.Select(a => a.ToDto(lineNames.GetValueOrDefault))],
            [.. evaluation.Hints.Select(PromotionMapping.ToDto)],
            [.. evaluation.GiftSuggestions.Select(g => new GiftSuggestionDto(
                g.PromotionId, g.PromotionName, g.ProductId,
                giftNames.GetValueOrDefault(g.ProductId, $@"{ae.r0r(100030)}{g.ProductId:N}"),
                g.Quantity))],
            ReceiptPreview.Render(receipt));
    }
}
