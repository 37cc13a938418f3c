/*
 * Refunds a reservation's pre-order deposit and shapes pre-order data for lines and set menus. The
 * refund path loads the reservation and its pre-order with lines and stops if
 * CheckTransferredOrderAsync reports true. It then records the refunded amount as an outgoing cash
 * movement and a security event, and persists both with a single SaveChangesAsync. The static
 * helpers work only from the lookup dictionaries passed in.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
    /// <summary>Rezervasyonun ön sipariş depozitosunu iade eder; iade tutarı açık kasaya çıkış olarak yazılır.</summary>
    private async Task<(Reservation Reservation, ReservationPreOrder PreOrder)> RefundDepositCoreAsync(
        Guid reservationId, OpContext ctx, CancellationToken ct)
    {
        var reservation = await _db.Reservations.FirstOrDefaultAsync(r => r.Id == reservationId, ct)
            ?? throw new NotFoundException("Rezervasyon.", reservationId);
        var po = await _db.ReservationPreOrders
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.ReservationId == reservationId, ct)
            ?? throw new DomainException("Rezervasyonun ön siparişi yok.");
        // The lock check runs before any state changes, so a rejected refund leaves the pre-order
        // and cash session untouched.
        if (await CheckTransferredOrderAsync(po, ct))
            throw new DomainException("Ön sipariş kilitli; depozito iade edilemez.");

        // The session is fetched before RefundDeposit changes the pre-order, so if this call
        // throws the pre-order is still unchanged.
        var session = await GetPaymentSessionAsync(ctx, ct);
        var refunded = po.RefundDeposit(ctx.Now);
        session.AddReservationDepositMovement(CashMovementType.Out, refunded,
            "Rezervasyon depozito iadesi - " + reservation.CustomerName, reservation.Id, ctx);
        // The movement, the event and the pre-order change are saved together by the one
        // SaveChangesAsync below.
        _db.AddSecurityEvent("RESERVATION_DEPOSIT_REFUND", "Reservation", reservation.Id.ToString(),
            new { Refunded = refunded, DepositAppliedAmount = po.DepositAppliedAmount });
        await _db.SaveChangesAsync(ct);
        return (reservation, po);
    }

    /// <summary>Ön sipariş satır isteğinden fiyatlı satır taslağı üretir. Açık fiyatlı ürün kabul edilmez.</summary>
    private static (PreOrderLineRequest Request, OrderLineDraft Draft) BuildLineDraft(
        PreOrderLineRequest req,
        IReadOnlyDictionary<Guid, Product> products,
        IReadOnlyDictionary<Guid, Category> categories,
        IReadOnlyDictionary<Guid, decimal> taxes,
        IReadOnlyList<ModifierGroup> groups)
    {
        var product = products.GetValueOrDefault(req.ProductId)
            ?? throw new NotFoundException("Ürün.", req.ProductId);
        var cat = categories.GetValueOrDefault(product.CategoryId);
        // A missing tax rate entry falls back to 0m rather than throwing.
        var taxRate = taxes.GetValueOrDefault(product.TaxRateId);
        if (product.IsOpenPrice)
            throw new DomainException(product.Name + " açık fiyatlı ürün; ön siparişe eklenemez.");
        // Only the modifier groups linked to this product are passed. For example, if the product
        // links groups A and B and the list holds A, B and C, then C is dropped.
        var draft = LineBuilder.Build(
            product, cat!, taxRate,
            req.Quantity, req.PortionId, req.ModifierIds, groups.Where(g =>
                product.ModifierGroups.Any(x => x.ModifierGroupId == g.Id)).ToList(),
            req.Note, req.SlotNo, null, null);
        return (req, draft);
    }

    /// <summary>Menü seti kalemini ekran verisine çevirir; porsiyon varsa porsiyon fiyatı, yoksa ürün fiyatı.</summary>
    private static SetMenuItemDto MapSetMenuItem(SetMenuItem item, IReadOnlyDictionary<Guid, Product> products)
    {
        var product = products.GetValueOrDefault(item.ProductId);
        ProductPortion? portion = null;
        if (item.PortionId is { } pid)
            portion = product?.Portions.FirstOrDefault(x => x.Id == pid);
        // The price prefers the portion, then the product, then 0m. A portion id that is not found
        // among the product's portions falls back to the product price, and an unknown product
        // gives 0m.
        return new SetMenuItemDto(item.ProductId, item.PortionId, product?.Name ?? "Bilinmeyen ürün",
            portion?.Name, item.Quantity, portion?.Price ?? product?.Price ?? 0m);
    }
}
