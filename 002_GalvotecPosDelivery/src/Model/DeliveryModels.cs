/*
 * Defines the canonical delivery order with its customer, address, lines, options, totals, payment
 * and status history, plus the helpers used around it. The order computes a dedup key, a
 * terminal-state flag and a mapped-lines check, and none of these are serialized. Its three
 * clearing methods stack: Anonymize runs RedactPersonalData and PurgeLocationAndNotes before
 * dropping the customer and address. GeoLocation gives a great-circle distance, and MoneyMath
 * keeps money at two decimals with invariant-culture parsing and formatting.
 */
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Delivery.Model;

/// <summary>
/// POS'a gelen sipariş için kanonik model. Ham adapter verisi burada taşınmaz;
/// para/tip/saat alanları canonical adapter contract'ına göre tipli tutulur.
/// </summary>
public sealed class DeliveryOrder
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and a value present in deserialized JSON replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DeliveryChannelKind Channel { get; set; }
    public string ChannelOrderId { get; set; } = string.Empty;
    public string ChannelStoreId { get; set; } = string.Empty;
    public string? DisplayCode { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public DeliveryCustomer Customer { get; set; } = new();
    public DeliveryAddress? Address { get; set; }
    public List<DeliveryOrderLine> Lines { get; set; } = new();
    public DeliveryTotals Totals { get; set; } = new();
    public DeliveryPayment Payment { get; set; } = new();
    public string? Note { get; set; }
    public bool DoNotKnock { get; set; }
    public bool LeaveAtDoor { get; set; }
    public bool NoCutlery { get; set; }
    public FulfillmentType Fulfillment { get; set; } = FulfillmentType.RestaurantCourier;
    public int? EstimatedMinutes { get; set; }
    public DateTimeOffset? EstimatedDeliveryAt { get; set; }
    public DeliveryOrderStatus Status { get; set; } = DeliveryOrderStatus.Received;
    public List<StatusHistoryEntry> History { get; set; } = new();
    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive.
    /// </summary>
    public Dictionary<string, string> ChannelData { get; set; } = new(StringComparer.Ordinal);
    public DateTimeOffset PlacedAt { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
    public DateTimeOffset? AcceptBy { get; set; }
    public bool IsScheduled { get; set; }
    public DateTimeOffset? ScheduledFor { get; set; }
    public bool IsTest { get; set; }

    [JsonIgnore]
    public string DedupKey => BuildDedupKey(Channel, ChannelStoreId, ChannelOrderId);

    /// <summary>
    /// Delivered, Rejected and Cancelled are the only terminal statuses.
    /// </summary>
    [JsonIgnore]
    public bool IsTerminal => Status is DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Rejected or DeliveryOrderStatus.Cancelled;

    /// <summary>
    /// True for an order with no lines; removal options may stay unmapped.
    /// </summary>
    [JsonIgnore]
    public bool AllLinesMapped => Lines.All(l => l.IsMapped && l.Options.All(o => o.IsMapped || o.IsRemoval));

    /// <summary>
    /// Uses the enum's numeric value and trimmed ids: channel 2, store " S1 " and order "A-7 " give
    /// "2:S1:A-7", so surrounding spaces cannot produce a second key.
    /// </summary>
    public static string BuildDedupKey(DeliveryChannelKind channel, string channelStoreId, string channelOrderId) =>
        $"{(int)channel}:{channelStoreId.Trim()}:{channelOrderId.Trim()}";

    /// <summary>Müşteri KVKK silme isteğinde kişisel veriyi bu model üzerinde temizler:
    /// değerler silinir ya da maskelenir, sipariş satırları (finansal kayıt) kalır.</summary>
    public void RedactPersonalData()
    {
        // Only the contact phone goes; Name, PhoneMasked and ChannelCustomerRef stay.
        Customer.ContactPhone = null;
        if (Address is not null)
        {
            Address.Apartment = null;
            Address.Floor = null;
            Address.Door = null;
            Address.Directions = null;
            // Digits become '#', so "Lale Sk. 12" gives "Lale Sk. ##"; neighborhood, district,
            // city, postal code and location are kept here and left to PurgeLocationAndNotes or
            // Anonymize.
            Address.Line1 = PiiMasking.MaskAddressLine(Address.Line1);
        }
    }

    /// <summary>Finansal olmayan alanları temizler: not, satır notları, adres yol tarifi ve konum.</summary>
    public void PurgeLocationAndNotes()
    {
        // RedactPersonalData also clears Directions, so running both, as Anonymize does, is
        // harmless.
        Note = null;
        foreach (var l in Lines) l.Note = null;
        if (Address is not null)
        {
            Address.Location = null;
            Address.Directions = null;
        }
    }

    /// <summary>Tam anonimleştirme (silinen müşteri için): kişisel + konum + not ile
    /// müşteri ve adres TAMAMEN kaldırılır; finansal satır/para kalır.</summary>
    public void Anonymize()
    {
        RedactPersonalData();
        PurgeLocationAndNotes();
        // The earlier redaction runs before this replacement; Customer becomes an empty object
        // rather than null, so readers of Customer.Name get an empty string.
        Customer = new DeliveryCustomer();
        Address = null;
    }
}

public sealed class DeliveryCustomer
{
    public string Name { get; set; } = string.Empty;
    public string? PhoneMasked { get; set; }
    public string? ContactPhone { get; set; }
    public string? ChannelCustomerRef { get; set; }
}

public sealed class DeliveryAddress
{
    public string Line1 { get; set; } = string.Empty;
    public string? Neighborhood { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? Apartment { get; set; }
    public string? Floor { get; set; }
    public string? Door { get; set; }
    public string? Directions { get; set; }
    public string? PostalCode { get; set; }
    public GeoLocation? Location { get; set; }

    public string ToSingleLine()
    {
        // Line1 comes first but the final filter drops it when blank; postal code, directions and
        // location never appear. Example: Line1 "Ana Cd. 5", Floor "3" and City "Ankara" give "Ana
        // Cd. 5, Kat: 3, Ankara".
        var parts = new List<string> { Line1 };
        if (!string.IsNullOrWhiteSpace(Apartment)) parts.Add("Bina/Apt: " + Apartment);
        if (!string.IsNullOrWhiteSpace(Floor)) parts.Add("Kat: " + Floor);
        if (!string.IsNullOrWhiteSpace(Door)) parts.Add("Daire: " + Door);
        if (!string.IsNullOrWhiteSpace(Neighborhood)) parts.Add(Neighborhood!);
        if (!string.IsNullOrWhiteSpace(District)) parts.Add(District!);
        if (!string.IsNullOrWhiteSpace(City)) parts.Add(City!);
        return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }
}

public readonly record struct GeoLocation(double Latitude, double Longitude)
{
    private const double EarthRadiusKm = 6371.0088;
    /// <summary>
    /// Checks the degree ranges and treats the exact point (0, 0) as invalid.
    /// </summary>
    public bool IsValid => Latitude is >= -90 and <= 90 && Longitude is >= -180 and <= 180 && !(Latitude == 0 && Longitude == 0);

    public double DistanceKmTo(GeoLocation other)
    {
        static double Rad(double d) => d * Math.PI / 180.0;
        var dLat = Rad(other.Latitude - Latitude);
        var dLon = Rad(other.Longitude - Longitude);
        // Haversine formula on a sphere of radius EarthRadiusKm, so the result is in kilometres;
        // neither point is checked with IsValid.
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(Rad(Latitude)) * Math.Cos(Rad(other.Latitude)) *
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return EarthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}

public sealed class DeliveryOrderLine
{
    public string ChannelProductId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Stored as given rather than derived from Quantity and UnitPrice; SumLines adds these values.
    /// </summary>
    public decimal LineTotal { get; set; }
    public decimal Discount { get; set; }
    public string? Note { get; set; }
    public string? PosProductCode { get; set; }
    public List<DeliveryOrderOption> Options { get; set; } = new();

    [JsonIgnore]
    public bool IsMapped => !string.IsNullOrEmpty(PosProductCode);
}

public sealed class DeliveryOrderOption
{
    public string ChannelOptionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1m;
    public decimal Price { get; set; }
    public string? PosProductCode { get; set; }
    public string? GroupName { get; set; }
    public string? ChannelType { get; set; }
    public int? Depth { get; set; }
    /// <summary>
    /// MenuMappingTable.ApplyTo skips removal options, and AllLinesMapped allows them to stay
    /// unmapped.
    /// </summary>
    public bool IsRemoval { get; set; }

    [JsonIgnore]
    public bool IsMapped => !string.IsNullOrEmpty(PosProductCode);
}

public sealed class DeliveryTotals
{
    public decimal Subtotal { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal Discount { get; set; }
    public decimal Tip { get; set; }
    public decimal Total { get; set; }
    public decimal CollectOnDelivery { get; set; }
    public string Currency { get; set; } = "TRY";
}

public sealed class DeliveryPayment
{
    public PaymentKind Kind { get; set; } = PaymentKind.OnlinePaid;
    public bool Unrecognized { get; set; }
    public string? ChannelMethodCode { get; set; }
    public string? Description { get; set; }
    public decimal? ChangeFor { get; set; }
}

public sealed class StatusHistoryEntry
{
    public DeliveryOrderStatus From { get; set; }
    public DeliveryOrderStatus To { get; set; }
    public StatusSource Source { get; set; }
    public DateTimeOffset At { get; set; }
    public string? Note { get; set; }
}

public static class MoneyMath
{
    /// <summary>
    /// Midpoints round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where the default
    /// banker's rounding would give 2.34 and -2.34.
    /// </summary>
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The double-to-decimal cast throws OverflowException for NaN, infinity or out-of-range values
    /// before any rounding happens.
    /// </summary>
    public static decimal FromDouble(double value) => Round((decimal)value);

    public static decimal ParseInvariant(string value)
    {
        // Blank or unparsable text yields 0m. NumberStyles.Number accepts group separators, so
        // "1,234.567" parses to 1234.567 and rounds to 1234.57.
        if (string.IsNullOrWhiteSpace(value)) return 0m;
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? Round(parsed)
            : 0m;
    }

    /// <summary>
    /// Always two decimals with a dot separator and no grouping: 1234.5 gives "1234.50".
    /// </summary>
    public static string ToInvariant(decimal value) => Round(value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds the total once, after summing the unrounded line totals.
    /// </summary>
    public static decimal SumLines(IEnumerable<DeliveryOrderLine> lines) =>
        Round(lines.Sum(l => l.LineTotal));
}
