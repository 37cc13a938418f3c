/*
 * Wraps one incoming call for the caller-id panel and turns it into display text: caller name,
 * order count, balance, block details, repeat count, times and zone labels. The constructor copies
 * at most three addresses into selectable tiles, each with a zone status, and at most three recent
 * orders into preformatted rows. Most properties are computed from Dto on each read. Tick
 * refreshes the elapsed-time text. SelectAddress moves the tile selection and raises change
 * notifications for the selected address and its zone label.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.CallerId;

/// <summary>Bir gelen aramanın panele bağlı halidir.</summary>
public sealed partial class CallItem : ObservableObject
{
    /// <summary>
    /// Assigning a new Dto through the generated property also raises change notifications for
    /// Status and IsActive.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status), nameof(IsActive))]
    private IncomingCallDto _dto;

    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isQueued;

    public ObservableCollection<CallAddressItem> Addresses { get; } = new();
    public ObservableCollection<CallOrderRow> RecentOrders { get; } = new();

    // Yeni müşteri kartı
    [ObservableProperty] private string _newName = string.Empty;
    [ObservableProperty] private string _newDistrict = string.Empty;
    [ObservableProperty] private string _newAddress = string.Empty;

    [ObservableProperty] private string _elapsedText = "0:00";

    public CallItem(IncomingCallDto dto)
    {
        _dto = dto;
        // Only the first three addresses get a tile. The address whose Id matches ZoneAddressId
        // keeps the call's zone; the others show NotConfigured when the call has none, otherwise
        // Unknown, which renders as an unknown zone.
        foreach (var address in dto.Addresses.Take(3))
            Addresses.Add(new CallAddressItem(address,
                address.Id == dto.ZoneAddressId ? dto.Zone
                : (dto.Zone == CallZoneStatus.NotConfigured ? CallZoneStatus.NotConfigured : CallZoneStatus.Unknown)));
        // Selecting the first tile means SelectedAddress, and so ZoneLabel, has a value whenever
        // the call has at least one address.
        if (Addresses.Count > 0) Addresses[0].IsSelected = true;

        // Each row holds local date and time, the summary or "-" when it is null, and the total
        // formatted as TRY.
        foreach (var order in dto.RecentOrders.Take(3))
            RecentOrders.Add(new CallOrderRow(
                order.OpenedAt.ToLocalTime().ToString("dd.MM ddd HH:mm", Money.Turkish),
                order.Summary ?? "-",
                Money.Format(order.TotalAmount, "TRY")));
    }

    public Guid Id => Dto.Id;
    public IncomingCallStatus Status => Dto.Status;
    /// <summary>
    /// Only a ringing call counts as active; answered or called-back calls are not.
    /// </summary>
    public bool IsActive => Dto.Status == IncomingCallStatus.Ringing;

    public string LineText => Dto.LineName;

    /// <summary>
    /// A number is hidden only when it is invalid and its text is also null or empty; an invalid
    /// number with text still shows that text.
    /// </summary>
    public bool IsHidden => !Dto.PhoneValid && string.IsNullOrEmpty(Dto.PhoneText);
    public string Title => Dto.CustomerName ?? (IsHidden ? "Gizli numara" : "Kayıtsız numara");

    /// <summary>Kompakt liste için kısa ad: "Ayşe K."</summary>
    public string ShortTitle => Dto.CustomerName is { } name ? ShortName(name)
                              : IsHidden ? "Gizli numara" : Dto.PhoneText;

    public string PhoneText => Dto.PhoneText;
    /// <summary>Arayan kayıtlı bir müşteri mi.</summary>
    public bool IsRegistered => Dto.CustomerId is not null;
    /// <summary>
    /// Callers without a CustomerId read as first-time callers, whatever CustomerOrderCount holds.
    /// </summary>
    public string OrdersText => IsRegistered
        ? string.Format(Money.Turkish, "{0} sipariş", Dto.CustomerOrderCount) : "İlk kez arıyor";
    public string? BalanceText => Dto.CustomerAccountBalance is { } b
        ? $"Cari: {Money.Format(b, "TRY")}" : null;
    public string? Note => string.IsNullOrWhiteSpace(Dto.CustomerNote) ? null : Dto.CustomerNote;
    public bool IsBlocked => Dto.IsBlocked;
    public string? BlockReasonText => Dto.BlockReason is { } r ? $"Sebep: {r}" : null;
    public string? BlockedByText => Dto.BlockedBy is { } b ? $"Ekleyen: {b}" : null;
    /// <summary>
    /// A first call (count 1) shows nothing; a count of 3 gives "3 kez".
    /// </summary>
    public string? RepeatText => Dto.RepeatCount > 1 ? string.Format(Money.Turkish, "{0} kez", Dto.RepeatCount) : null;
    public string TimeText => Dto.ReceivedAt.ToLocalTime().ToString("HH:mm", Money.Turkish);

    public string StatusText => Dto.Status switch
    {
        IncomingCallStatus.Answered => "Sipariş alındı",
        IncomingCallStatus.CalledBack => "Geri dönüldü",
        _ => string.Empty,
    };

    /// <summary>Adres kutucuklarından seçili olanı.</summary>
    public CallAddressItem? SelectedAddress => Addresses.FirstOrDefault(a => a.IsSelected);

    /// <summary>Üst teşhis satırındaki bölge etiketi — seçilen adresin bölgesi.</summary>
    public string? ZoneLabel => ZoneText(SelectedAddress?.Zone ?? Dto.Zone);

    public void Tick(DateTimeOffset now)
    {
        var span = now - Dto.ReceivedAt;
        // Negative spans clamp to 0 and long ones to 3599, so the text stays between 0:00 and
        // 59:59; 125 seconds gives "2:05".
        var elapsed = Math.Clamp((int)span.TotalSeconds, 0, 59 * 60 + 59);
        ElapsedText = $"{elapsed / 60}:{elapsed % 60:00}";
    }

    /// <summary>Müşteri birden çok adreslidir — başka adresi seçince seçili adres ve bölge etiketi yenilenir.</summary>
    public void SelectAddress(CallAddressItem address)
    {
        // The selection moves to this tile and is cleared on all others; a tile not in Addresses
        // leaves none selected, and ZoneLabel then falls back to Dto.Zone.
        foreach (var item in Addresses) item.IsSelected = item == address;
        // SelectedAddress and ZoneLabel are computed, so their change notifications are raised
        // here by hand.
        OnPropertyChanged(nameof(SelectedAddress));
        OnPropertyChanged(nameof(ZoneLabel));
    }

    /// <summary>
    /// NotConfigured and any other value give null, which means there is no zone label to show.
    /// </summary>
    internal static string? ZoneText(CallZoneStatus zone) => zone switch
    {
        CallZoneStatus.InZone => "✓ Bölge içi",
        CallZoneStatus.OutOfZone => "✕ Bölge dışı",
        CallZoneStatus.Unknown => "? Bölge bilinmiyor",
        _ => null,
    };

    /// <summary>"Ayşe Kaya" → "Ayşe K."</summary>
    private static string ShortName(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Ayşe Nur Kaya" becomes "Ayşe Nur K.". A one-word or blank name is returned unchanged.
        return parts.Length >= 2 ? $"{string.Join(' ', parts[..^1])} {parts[^1][0]}." : name;
    }
}
