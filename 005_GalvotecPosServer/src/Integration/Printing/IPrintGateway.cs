using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Server.Reservations;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Sunucu tarafı baskı girişi.
/// </summary>
public interface IPrintGateway
{
    /// <summary>Hesap istendiğinde otomatik baskı var mı?</summary>
    bool AutoPrintBillOnRequest => false;
    /// <summary>
    /// Only the kitchen ticket, the bill, the delivery ticket, the end-of-day report and the test
    /// print must be implemented; every other member has a default.
    /// </summary>
    Task PrintKitchenTicketAsync(Galvotec.Pos.Contracts.Realtime.KitchenTicketEvent ticket, CancellationToken ct);
    Task PrintBillAsync(Galvotec.Pos.Contracts.Orders.OrderDto order, CancellationToken ct);
    /// <summary>
    /// By default the pending deposit is dropped and a plain bill is printed.
    /// </summary>
    Task PrintBillAsync(Galvotec.Pos.Contracts.Orders.OrderDto order, decimal pendingDeposit, CancellationToken ct) =>
        PrintBillAsync(order, ct);
    /// <summary>
    /// Paket siparişi fişi.
    /// </summary>
    Task PrintDeliveryTicketAsync(Galvotec.Pos.Printing.Templates.DeliveryTicketModel ticket, CancellationToken ct);
    /// <summary>
    /// The closing time is optional and may be null.
    /// </summary>
    Task PrintEndOfDayAsync(Galvotec.Pos.Contracts.Reports.EndOfDayReportDto report, string fiscalZReportNo, string closedBy,
        DateTimeOffset? closedAt, CancellationToken ct);
    Task<PrintJob> PrintTestAsync(string printerName, CancellationToken ct);
    /// <summary>
    /// Ön sipariş fişi; varsayılan uygulama bir şey basmaz.
    /// </summary>
    Task PrintPreOrderTicketAsync(PreOrderTicket ticket, CancellationToken ct) => Task.CompletedTask;

    /// <summary>Fatura biçiminde önizleme üretir; kağıda dokunmaz.</summary>
    Task<Galvotec.Pos.Contracts.Printing.BillPreviewDto> PreviewBillAsync(
        Galvotec.Pos.Contracts.Printing.BillPreviewRequest request, CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>Deneme fişi; varsayılan olarak adisyon basılır.</summary>
    Task PrintTrialReceiptAsync(Galvotec.Pos.Contracts.Orders.OrderDto order, CancellationToken ct) => PrintBillAsync(order, ct);

    /// <summary>Bilgi fişi; varsayılan olarak adisyon basılır.</summary>
    Task PrintInformationSlipAsync(Galvotec.Pos.Contracts.Orders.OrderDto order, CancellationToken ct) => PrintBillAsync(order, ct);

    /// <summary>
    /// Paket siparişi fişini bir kez basar. Varsayılan uygulama tekilleştirme yapmaz: fişi basar ve true döner.
    /// </summary>
    async Task<bool> PrintDeliveryTicketOnceAsync(Guid orderId, int orderNo, Galvotec.Pos.Printing.Templates.DeliveryTicketModel ticket, CancellationToken ct, decimal? orderTotal = null)
    {
        await PrintDeliveryTicketAsync(ticket, ct);
        return true;
    }

    /// <summary>
    /// Verilen kanal için paket fişi basılabilir mi? Varsayılan: evet.
    /// </summary>
    bool CanPrintDeliveryTicket(string? channelKey) => true;

    bool PhoneTicketShowsNumber => false;

    /// <summary>
    /// By default this does nothing, so nothing is printed for loyalty top-ups.
    /// </summary>
    Task PrintLoyaltyTopUpReceiptAsync(Galvotec.Pos.Printing.Templates.LoyaltyTopUpReceiptModel model, CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>
    /// By default this prints the ordinary test page, not a Turkish-letter sheet.
    /// </summary>
    Task<PrintJob> PrintTurkishLetterTestAsync(string printerName, CancellationToken ct) => PrintTestAsync(printerName, ct);

    /// <summary>
    /// By default this does nothing and prints no cup labels.
    /// </summary>
    Task PrintCupLabelsAsync(Guid orderId, IReadOnlyCollection<Guid> lineIds, CancellationToken ct) => Task.CompletedTask;
}
