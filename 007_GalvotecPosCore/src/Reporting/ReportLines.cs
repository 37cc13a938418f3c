using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Reporting;

/// <summary>Bir ürünün belirli bir dönemdeki satış özeti.</summary>
public sealed record ProductSalesLine(
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    decimal CompQuantity);

/// <summary>Bir personelin belirli bir dönemdeki satış özeti.</summary>
public sealed record UserSalesLine(
    Guid UserId,
    string UserName,
    int OrderCount,
    decimal Amount,
    int GuestCount);

/// <summary>Para iadesi belgesinin tek bir kalemi.</summary>
public sealed record ReportReturnLine(
    Guid ProductId,
    string ProductName,
    decimal TaxRatePercent,
    decimal Quantity,
    decimal Amount);

/// <summary>
/// Para iadesi raporu satırı.
/// </summary>
public sealed record ReportReturn(
    Guid OrderId,
    DateOnly BusinessDate,
    OrderType OrderType,
    Guid WaiterUserId,
    string WaiterName,
    decimal CashAmount,
    decimal CardAmount,
    decimal MealCardAmount,
    MealCardType? MealCardType,
    IReadOnlyList<ReportReturnLine> Lines)
{
    /// <summary>
    /// The refund total is always the sum of the three payment amounts only; it is not checked
    /// against the sum of the line amounts, so the two can differ if the stored figures disagree.
    /// </summary>
    public decimal Amount => CashAmount + CardAmount + MealCardAmount;
}
