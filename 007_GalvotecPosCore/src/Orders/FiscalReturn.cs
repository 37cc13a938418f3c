/*
 * Records the return of an order's sale as an entity whose values are set only by the public
 * constructor. That constructor copies the order's id, number, date and table, checks the text
 * inputs, writes the return lines to JSON and adds the three tender amounts into Amount. Lines()
 * reads that JSON back, and PaymentSummary formats the tenders that are above zero. The private
 * parameterless constructor gives every non-nullable string a non-null default for objects built
 * without the public constructor.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

public sealed class FiscalReturn : Entity
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and the same options write
    /// and read LinesJson, so the lines round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private FiscalReturn()
    {
        SaleKey = string.Empty;
        ReturnKey = string.Empty;
        Reason = string.Empty;
        RequestedByName = string.Empty;
        // An empty JSON array lets Lines() return an empty list.
        LinesJson = "[]";
        ReversalsJson = "[]";
        VerifiedStatus = string.Empty;
    }

    public FiscalReturn(
        Order order,
        DateOnly businessDate,
        string saleKey,
        string returnKey,
        string documentNo,
        IReadOnlyList<FiscalReturnLineRecord> lines,
        decimal cashAmount,
        decimal cardAmount,
        decimal mealCardAmount,
        string reason,
        Guid requestedByUserId,
        string requestedByName,
        Guid? approvedByUserId,
        string approvedByName,
        bool receiptProofMatched,
        bool withoutReceipt,
        string reversalsJson,
        string verifiedStatus,
        bool cashOutPending,
        DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(order);
        OrderId = order.Id;
        OrderNo = order.OrderNo;
        BusinessDate = businessDate;
        SaleBusinessDate = order.BusinessDate;
        TableName = OptionalText(order.TableName, 30);
        SaleKey = RequireText(saleKey, "validation_failed", 40);
        ReturnKey = RequireText(returnKey, "validation_failed", 40);
        DocumentNo = OptionalText(documentNo, 50);
        LinesJson = JsonSerializer.Serialize(lines, Json);
        CashAmount = cashAmount;
        CardAmount = cardAmount;
        MealCardAmount = mealCardAmount;
        // Amount is derived, not passed in: for example, cash 50, card 30 and meal card 0 give 80.
        Amount = cashAmount + cardAmount + mealCardAmount;
        Reason = RequireText(reason, "reason_required", 200);
        RequestedByUserId = requestedByUserId;
        RequestedByName = RequireText(requestedByName, "name_required", 60);
        ApprovedByUserId = approvedByUserId;
        ApprovedByName = OptionalText(approvedByName, 60);
        ReceiptProofMatched = receiptProofMatched;
        WithoutReceipt = withoutReceipt;
        // A null or blank reversals string is stored as an empty JSON array.
        ReversalsJson = string.IsNullOrWhiteSpace(reversalsJson) ? "[]" : reversalsJson;
        // If OptionalText returns null, the value stored is "-", so VerifiedStatus is never null.
        VerifiedStatus = OptionalText(verifiedStatus, 30) ?? "-";
        CashOutPending = cashOutPending;
        At = at;
    }

    public Guid OrderId { get; private set; }
    public int OrderNo { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public DateOnly SaleBusinessDate { get; private set; }
    public string? TableName { get; private set; }
    public string SaleKey { get; private set; }
    public string ReturnKey { get; private set; }
    public string? DocumentNo { get; private set; }
    public string LinesJson { get; private set; }
    public decimal Amount { get; private set; }
    public decimal CashAmount { get; private set; }
    public decimal CardAmount { get; private set; }
    public decimal MealCardAmount { get; private set; }
    public string Reason { get; private set; }
    public Guid RequestedByUserId { get; private set; }
    public string RequestedByName { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
    public string? ApprovedByName { get; private set; }
    public bool ReceiptProofMatched { get; private set; }
    public bool WithoutReceipt { get; private set; }
    public string ReversalsJson { get; private set; }
    public string VerifiedStatus { get; private set; }
    public bool CashOutPending { get; private set; }
    public DateTimeOffset At { get; private set; }

    /// <summary>
    /// Each call deserializes LinesJson again, so callers get a new list every time.
    /// </summary>
    public IReadOnlyList<FiscalReturnLineRecord> Lines()
    {
        try
        {
            // The JSON literal null deserializes to null, which becomes an empty list, and
            // malformed JSON gives an empty array instead of an exception.
            return JsonSerializer.Deserialize<List<FiscalReturnLineRecord>>(LinesJson, Json)
                   ?? new List<FiscalReturnLineRecord>();
        }
        catch (JsonException)
        {
            return Array.Empty<FiscalReturnLineRecord>();
        }
    }

    /// <summary>
    /// Only positive tenders appear, each as a label plus an N2 amount in Turkish format. For
    /// example, cash 1234.5 and card 10 give "Nakit 1.234,50 · Kart 10,00", and when no tender is
    /// positive the result is "-".
    /// </summary>
    public string PaymentSummary()
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var parts = new List<string>();
        if (CashAmount > 0) parts.Add("Nakit " + CashAmount.ToString("N2", culture));
        if (CardAmount > 0) parts.Add("Kart " + CardAmount.ToString("N2", culture));
        if (MealCardAmount > 0) parts.Add("Yemek kartı " + MealCardAmount.ToString("N2", culture));
        return parts.Count == 0 ? "-" : string.Join(" · ", parts);
    }
}
