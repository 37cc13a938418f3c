namespace Galvotec.Pos.Core.Inventory;

/// <summary>
/// Planlayıcının bir sipariş satırı hakkında bildiği her şey — başka hiçbir şey.
/// </summary>
/// <remarks>
/// <paramref name="Quantity"/> adeti taşır: birim reçete ihtiyacı bu adetle çarpılır.
/// </remarks>
public sealed record ConsumptionLineInput(
    Guid OrderId,
    Guid OrderLineId,
    Guid ProductId,
    Guid? PortionId,
    IReadOnlyList<Guid> ModifierIds,
    string? KitchenStation,
    DateOnly BusinessDate,
    ConsumptionKind Kind,
    decimal Quantity);
