using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Santral kartından gelen çağrı: hat, ham numara (gizli numarada boş) ve geliş anı.</summary>
public sealed record IncomingCall(int Line, string RawNumber, DateTimeOffset ReceivedAt);

/// <summary>Çağrı kimliği kaynağı (seri kart, UDP, simülasyon).</summary>
public interface ICallerIdSource
{
    string Name { get; }
    bool IsRunning { get; }
    event EventHandler<IncomingCall>? CallReceived;
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
}

/// <summary>Çağrı ekranına giden bilgi: çağrı, normalleştirilmiş numara, rehberdeki müşteri ve bölge denetimi.</summary>
public sealed record CallScreenInfo(
    IncomingCall Call,
    string? NormalizedPhone,
    CustomerContact? Contact,
    ZoneCheckResult? Zone,
    bool IsBlocked);

/// <summary>Rehberdeki müşteri kaydı.</summary>
public sealed class CustomerContact
{
    public string Id { get; set; } = string.Empty;
    /// <summary>E.164 biçiminde telefon.</summary>
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public bool IsBlocked { get; set; }
    public List<SavedAddress> Addresses { get; set; } = new();

    /// <summary>Varsayılan işaretli adres; yoksa ilk adres.</summary>
    public SavedAddress? DefaultAddress => Addresses.FirstOrDefault(a => a.IsDefault) ?? Addresses.FirstOrDefault();
}

/// <summary>Müşterinin kayıtlı adreslerinden biri.</summary>
public sealed class SavedAddress
{
    public string Id { get; set; } = string.Empty;
    public string? Label { get; set; }
    public bool IsDefault { get; set; }
    public DeliveryAddress Address { get; set; } = new();
}
