namespace Galvotec.Pos.Contracts.CallerId;

using Galvotec.Pos.Contracts.Customers;

/// <summary>
/// Tek bir hattan gelen arama kaydı. Numara tanındıysa müşteri bilgisi
/// (ad, not, adres listesi, bakiye, son siparişler) doldurulur; aksi halde
/// bu alanlar null/boş kalır.
/// </summary>
public sealed record IncomingCallDto
{
    /// <summary>Bu gelen-arama kaydının kendi id'si.</summary>
    public Guid Id { get; init; }

    public int Line { get; init; }
    /// <summary>
    /// Defaults to an empty string, never null, when no line name is set.
    /// </summary>
    public string LineName { get; init; } = string.Empty;

    /// <summary>Ham telefon metni.</summary>
    public string PhoneText { get; init; } = string.Empty;

    /// <summary>Numara geçerli mi?</summary>
    public bool PhoneValid { get; init; }

    public DateTimeOffset ReceivedAt { get; init; }

    /// <summary>
    /// Read together with HandledAt, which stays null until the record is handled.
    /// </summary>
    public IncomingCallStatus Status { get; init; }

    /// <summary>Kaydın ele alındığı zaman; ele alınmadıysa null.</summary>
    public DateTimeOffset? HandledAt { get; init; }

    /// <summary>Siparişe bağlandıysa bağlı sipariş id'si, aksi halde null.</summary>
    public Guid? OrderId { get; init; }

    // ── Müşteri bilgisi (numara tanınmadıysa null/boş) ──
    public Guid? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerNote { get; init; }
    /// <summary>
    /// Not nullable, so an unrecognised caller reads as 0 and cannot be told apart from a known
    /// customer with no orders.
    /// </summary>
    public int CustomerOrderCount { get; init; }
    /// <summary>
    /// Nullable, so a missing balance stays distinct from a zero balance.
    /// </summary>
    public decimal? CustomerAccountBalance { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so an unrecognised number yields an empty list
    /// here and consumers can iterate without a null check.
    /// </summary>
    public List<CustomerAddressDto> Addresses { get; init; } = new();
    /// <summary>
    /// Empty when the number was not recognised, for the same reason as Addresses.
    /// </summary>
    public List<IncomingCallOrderDto> RecentOrders { get; init; } = new();

    /// <summary>Bölge durumu.</summary>
    public CallZoneStatus Zone { get; init; }

    /// <summary>Bölge durumunun ait olduğu adresin id'si; yoksa null.</summary>
    public Guid? ZoneAddressId { get; init; }

    /// <summary>Adres engelli mi?</summary>
    public bool IsBlocked { get; init; }

    /// <summary>Engel nedeni metni.</summary>
    public string? BlockReason { get; init; }

    /// <summary>Engel nedenini yazan personel.</summary>
    public string? BlockedBy { get; init; }

    /// <summary>Engel nedeninin yazıldığı zaman.</summary>
    public DateTimeOffset? BlockedAt { get; init; }

    /// <summary>Aynı numaradan gelen kaçıncı arama (1 = ilk).</summary>
    public int RepeatCount { get; init; } = 1;

    /// <summary>Arama test amaçlı üretildiyse true.</summary>
    public bool IsTest { get; init; }
}
