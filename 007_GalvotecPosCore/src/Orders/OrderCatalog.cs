using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

/// <summary>Sipariş açmak için gereken girdiler.</summary>
public sealed record OrderOpenSpec(
    int OrderNo,
    DateOnly BusinessDate,
    OrderType Type,
    Guid? TableId = null,
    string? TableName = null,
    int GuestCount = 1,
    Guid? CustomerId = null,
    string? CustomerName = null,
    string? DeliveryAddress = null,
    string? ChannelName = null,
    string? ExternalReference = null,
    string? Note = null,
    decimal? ServiceChargePercent = null,
    string Currency = "TRY");

/// <summary>Kart ödemesi için gereken banka kanıt bilgileri.</summary>
public sealed record CardStamp(string AuthCode, string MaskedPan, string BankName, Guid? PaymentId = null);
