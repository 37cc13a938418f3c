using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
    /// <summary>
    /// Fiyatlanmış satır taslağından kaydedilecek ön sipariş satırı. Set menüden gelen payı
    /// <paramref name="unitPriceOverride"/> taşır; tahmini birim fiyata seçeneklerin farkı eklenir.
    /// </summary>
    private static ReservationPreOrderLine ToLine(decimal quantity, decimal? unitPriceOverride,
        PreOrderLineRequest request, OrderLineDraft draft, decimal modifierDelta) =>
        new(request.SlotNo, draft.ProductId, draft.ProductName, draft.PortionId, draft.PortionName, quantity,
            draft.Modifiers.Select(m => m.ModifierId).ToList(),
            draft.Modifiers.Count == 0 ? null : string.Join(", ", draft.Modifiers.Select(m => m.Name)),
            draft.Note, (unitPriceOverride ?? draft.UnitPrice) + modifierDelta, unitPriceOverride,
            request.FromSetMenu, draft.KitchenStation);
}
