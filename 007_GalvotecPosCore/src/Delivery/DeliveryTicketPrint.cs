using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Delivery;

/// <summary>
/// Paket sipariş fişi baskı kaydı — sipariş başına bir tane. İlk ve son baskı anı,
/// baskı sayısı ve basılan tutar tutulur.
/// </summary>
public sealed class DeliveryTicketPrint
{
    private DeliveryTicketPrint() { Channel = string.Empty; }

    public DeliveryTicketPrint(Guid orderId, int orderNo, string channel, string code, DateTimeOffset now)
    {
        OrderId = orderId;
        OrderNo = orderNo;
        Channel = channel;
        Code = code;
        FirstPrintedAt = now;
        LastPrintedAt = now;
        PrintCount = 1;
    }

    public Guid OrderId { get; private set; }
    public int OrderNo { get; private set; }
    public string Channel { get; private set; }
    public string Code { get; private set; }
    public DateTimeOffset FirstPrintedAt { get; private set; }
    public DateTimeOffset LastPrintedAt { get; private set; }
    public int PrintCount { get; private set; }

    /// <summary>
    /// Fişte basılan tutar. Yeniden baskıda tutar verilmezse önceki değer korunur.
    /// </summary>
    public decimal? PrintedTotal { get; private set; }

    public void SetPrintedTotal(decimal? total) => PrintedTotal = total;

    public void MarkReprinted(DateTimeOffset now, decimal? total = null)
    {
        LastPrintedAt = now;
        // The constructor counts the first print, so after one reprint the count is 2.
        PrintCount++;
        // A null total keeps the earlier amount, so a reprint without a total cannot blank it;
        // SetPrintedTotal can set null.
        PrintedTotal = total ?? PrintedTotal;
    }
}
