using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Every trailing member is optional with a null or false default, so a sender may leave any of
/// them out; Station names the one kitchen station that receives this ticket.
/// </summary>
public sealed record KitchenTicketEvent(
    Guid TicketId,
    KitchenTicketKind Kind,
    Guid OrderId,
    int OrderNo,
    string TableName,
    OrderType OrderType,
    string WaiterName,
    string Station,
    IReadOnlyList<KitchenTicketLine> Lines,
    DateTimeOffset CreatedAt,
    string? OrderNote = null,
    // Sipariş garsonunun kullanıcı Id'si + misafir sayısı.
    Guid? WaiterUserId = null,
    int? GuestCount = null,
    // Müşteri adı (paket/teslimat) + dış kanal adı.
    string? CustomerName = null,
    string? ChannelName = null,
    // Yeniden baskı (yenileme) fişi.
    bool IsReprint = false);
