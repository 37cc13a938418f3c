namespace Galvotec.Pos.Contracts.Orders;

/// <summary>
/// Jedna pozycja na ekranie kuchni.
/// Płaska, zdenormalizowana lista w momencie wysyłania zamówienia do kuchni.
/// </summary>
public sealed record KitchenLineDto(
    Guid OrderId,
    int OrderNo,
    string TableName,
    OrderType OrderType,
    Guid LineId,
    string ProductName,
    string? PortionName,
    decimal Quantity,
    IReadOnlyList<string> Modifiers,
    string? Note,
    string? KitchenStation,
    LineStatus Status,
    DateTimeOffset? SentAt,
    string WaiterName,
    IReadOnlyList<KitchenModifierDto>? ModifierDetails = null,
    int? GuestNo = null,
    string? OrderNote = null,
    Guid? WaiterUserId = null);

/// <summary>
/// Modyfikator wysłany do KDS — z rodzajem, żeby UI mógł pogrubić operator
/// NIE (alergeny są istotniejsze niż techniczne dodatki).
/// </summary>
public sealed record KitchenModifierDto(string Name, ModifierKind Kind, decimal Quantity = 1m);
