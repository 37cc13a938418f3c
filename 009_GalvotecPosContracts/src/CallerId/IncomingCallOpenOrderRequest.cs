namespace Galvotec.Pos.Contracts.CallerId;

/// <summary>
/// Client → server: gelen aramadan "Siparişi Aç" — seçili adresin id'si ya da
/// yeni müşteri/adres bilgisi.
/// </summary>
public sealed record IncomingCallOpenOrderRequest
{
    /// <summary>Seçili adresin id'si; null ise yeni adres bilgisi kullanılır.</summary>
    public Guid? AddressId { get; init; }

    /// <summary>Yeni müşteri adı.</summary>
    public string? NewCustomerName { get; init; }

    /// <summary>Serbest metin adres.</summary>
    public string? NewAddressLine { get; init; }

    /// <summary>Yeni adresin ilçesi.</summary>
    public string? NewAddressDistrict { get; init; }
}
