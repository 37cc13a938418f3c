/*
 * Record models carry the data printed on kitchen and delivery tickets and one row of a product
 * sales report. A kitchen ticket groups items under one station value with table, order and waiter
 * details. A delivery ticket holds customer, address, bill lines, discounts and payment status.
 * Required members must be set in the object initializer.
 */
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Printing.Templates;

/// <summary>Mətbəx qəbzinin modeli — hansı mətbəxə, hansı stansiya, hansı məhsullar.</summary>
public sealed record KitchenTicketModel
{
    /// <summary>Məhsulun <c>ProductCategory.RunRuleCategory</c> dəyəri ("pizza", "kebab"...).</summary>
    public required string Station { get; init; }

    public string? TableName { get; init; }

    /// <summary>"hall" | "takeaway" | "delivery" — OrderType.code.</summary>
    public string? OrderType { get; init; }
    public int? GuestCount { get; init; }
    public string? CustomerName { get; init; }
    public string? Channel { get; init; }
    public string? CheckNo { get; init; }
    public string? WaiterName { get; init; }
    /// <summary>
    /// This member is not required, so an unset value is default(DateTimeOffset) rather than a real
    /// time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two tickets with equal but separate item
    /// lists are not equal.
    /// </summary>
    public required IReadOnlyList<KitchenItem> Items { get; init; }
    public string? TicketNote { get; init; }
    public bool IsReprint { get; init; }
}

/// <summary>Çatdırılma müştəri qəbzi.</summary>
public sealed record DeliveryTicketModel
{
    /// <summary>Kanal etiketi — insan oxuyan ("Wolt").</summary>
    public required string Channel { get; init; }
    /// <summary>Kanalın öz sifariş nömrəsi.</summary>
    public string? ChannelOrderNo { get; init; }
    public string? OrderNo { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? EstimatedDelivery { get; init; }

    public required string CustomerName { get; init; }
    public string? Phone { get; init; }
    public required string Address { get; init; }
    /// <summary>"3-cü mərtəbə, kod 1234".</summary>
    public string? AddressNote { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    public required IReadOnlyList<BillLine> Lines { get; init; }
    /// <summary>
    /// It starts as an empty array so readers can enumerate it without a null check. Unlike the
    /// init-only members, it can be reassigned after construction.
    /// </summary>
    public IReadOnlyList<AmountLine> Discounts { get; set; } = Array.Empty<AmountLine>();
    public decimal? Total { get; set; }

    /// <summary>
    /// If left unset, this holds the enum's zero value.
    /// </summary>
    public DeliveryPaymentStatus PaymentStatus { get; set; }
    public string? PaymentDetail { get; init; }
    public string? Note { get; set; }
    public string? CourierName { get; set; }

    /// <summary>Printer atama anahtarı.</summary>
    public string? ChannelKey { get; init; }
    public bool IsReprint { get; init; }
}

/// <summary>Satış-bilgi raporunun tək sətri.</summary>
public sealed record ProductSalesLine(string Name, decimal Quantity, decimal Amount);
