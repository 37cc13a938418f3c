/*
 * Creates a snapshot record of a fiscal cancellation. It copies the order's identity, amounts and
 * a payment summary at construction, passes text inputs through RequireText/OptionalText with
 * fixed length limits, and exposes everything read-only. The order-based constructor takes totals
 * from the order and its active payments. The document-based constructor runs that one first, then
 * overwrites the document number, amount, cash amount and summary from the given payments. Summary
 * turns payments into Turkish-labelled, tr-TR formatted totals per payment type.
 */
using System.Globalization;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

// Faturalı iptal kaydı: sipariş akışı dışında ayrı bir entity'dir —
// sipariş ve ödemeleri değiştirmez veya silmez.
public sealed class FiscalCancellation : Entity
{
    /// <summary>
    /// Gives each non-nullable string property a value so none is null. ReversalsJson starts as an
    /// empty JSON array text.
    /// </summary>
    private FiscalCancellation()
    {
        SaleKey = string.Empty;
        Reason = string.Empty;
        RequestedByName = string.Empty;
        PaymentSummary = string.Empty;
        ReversalsJson = "[]";
        VerifiedStatus = string.Empty;
    }

    public FiscalCancellation(
        Order order, string saleKey, string reason,
        Guid requestedByUserId, string requestedByName, Guid? approvedByUserId, string? approvedByName,
        bool receiptProofMatched, bool withoutReceipt, string reversalsJson, string verifiedStatus,
        FiscalCancelSource source, DateTimeOffset at)
    {
        // The null check comes first because every later assignment reads from the order.
        ArgumentNullException.ThrowIfNull(order);
        OrderId = order.Id;
        OrderNo = order.OrderNo;
        BusinessDate = order.BusinessDate;
        TableName = order.TableName;
        SaleKey = RequireText(saleKey, "validation_failed", 40);
        DocumentNo = OptionalText(order.FiscalReceiptNo, 50);
        // Amount is the order total, while CashAmount counts only active cash payments: a total of
        // 150 paid as 100 cash and 50 card gives 150 and 100.
        Amount = order.TotalAmount;
        CashAmount = order.ActivePayments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount);
        PaymentSummary = Summary(order);
        Reason = RequireText(reason, "reason_required", 200);
        RequestedByUserId = requestedByUserId;
        RequestedByName = RequireText(requestedByName, "name_required", 60);
        ApprovedByUserId = approvedByUserId;
        ApprovedByName = OptionalText(approvedByName, 60);
        ReceiptProofMatched = receiptProofMatched;
        WithoutReceipt = withoutReceipt;
        // A blank or whitespace input becomes "[]". Any other text is stored as given.
        ReversalsJson = string.IsNullOrWhiteSpace(reversalsJson) ? "[]" : reversalsJson;
        // When OptionalText yields null, the status is stored as "-".
        VerifiedStatus = OptionalText(verifiedStatus, 30) ?? "-";
        Source = source;
        At = at;
    }

    // Konsolide faturalı ödemelerde: o belgeye ait tüm mali ödemeler taranıp
    // belge toplamı ve nakit tutarı snapshot edilir.
    public FiscalCancellation(
        Order order, string saleKey, IReadOnlyList<Payment> documentPayments,
        string reason,
        Guid requestedByUserId, string requestedByName, Guid? approvedByUserId, string? approvedByName,
        bool receiptProofMatched, bool withoutReceipt, string reversalsJson, string verifiedStatus,
        FiscalCancelSource source, DateTimeOffset at)
        : this(order, saleKey, reason, requestedByUserId, requestedByName, approvedByUserId, approvedByName,
            receiptProofMatched, withoutReceipt, reversalsJson, verifiedStatus, source, at)
    {
        ArgumentNullException.ThrowIfNull(documentPayments);
        // Takes the first payment that carries a receipt number and falls back to the order's
        // receipt number, applying the same 50-character limit.
        DocumentNo = OptionalText(documentPayments.Select(p => p.FiscalReceiptNo)
            .FirstOrDefault(n => n != null) ?? order.FiscalReceiptNo, 50);
        // These replace the values set by the chained constructor. With an order total of 300 and
        // document payments of 120 cash and 80 card, Amount becomes 200 and CashAmount 120.
        Amount = documentPayments.Sum(p => p.Amount);
        CashAmount = documentPayments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount);
        PaymentSummary = Summary(documentPayments);
    }

    public Guid OrderId { get; private set; }
    public int OrderNo { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public string TableName { get; private set; }
    public string SaleKey { get; private set; }
    public string? DocumentNo { get; private set; }
    public decimal Amount { get; private set; }
    public decimal CashAmount { get; private set; }
    public string PaymentSummary { get; private set; }
    public string Reason { get; private set; }
    public Guid RequestedByUserId { get; private set; }
    public string RequestedByName { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
    public string? ApprovedByName { get; private set; }
    public bool ReceiptProofMatched { get; private set; }
    public bool WithoutReceipt { get; private set; }
    public string ReversalsJson { get; private set; }
    public string VerifiedStatus { get; private set; }
    public FiscalCancelSource Source { get; private set; }
    public DateTimeOffset At { get; private set; }

    private static string Summary(Order order) => Summary(order.ActivePayments.ToList());

    private static string Summary(IReadOnlyList<Payment> payments)
    {
        // A fixed culture makes N2 use Turkish separators whatever the host culture: 1234.5 is
        // written "1.234,50".
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Produces one entry per payment type in first-appearance order, joined like "Nakit 100,00
        // · Kart 50,00".
        var parts = payments.GroupBy(p => p.Type)
            .Select(g => TypeName(g.Key) + " " + g.Sum(p => p.Amount).ToString("N2", tr));
        var summary = string.Join(" · ", parts);
        // An empty payment list gives "-", and a summary longer than 200 characters keeps its
        // first 200.
        return summary.Length == 0 ? "-" : summary.Length <= 200 ? summary : summary[..200];
    }

    /// <summary>
    /// Payment types without a case here are labelled "Diğer".
    /// </summary>
    public static string TypeName(PaymentType type) => type switch
    {
        PaymentType.Cash => "Nakit",
        PaymentType.CreditCard => "Kart",
        PaymentType.MealCard => "Yemek kartı",
        PaymentType.OnAccount => "Cari",
        PaymentType.AppBalance => "Uygulama bakiyesi",
        PaymentType.ChannelPayment => "Kanal ödemesi",
        _ => "Diğer"
    };
}
