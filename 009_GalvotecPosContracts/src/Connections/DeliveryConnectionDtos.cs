using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Delivery;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>
/// Dostawa u partnerow dostawy (UberEats/Glovo/Wolt) przez zewnetrzny relay
/// (EasyRestaurant) — kanal B. POS nie jest tu synchronizatorem jak Booksy/mailbox:
/// zwrot jest STRUMIENIOWY wg zdarzen. Nie przenosi sekretu EasyRestaurant.
/// </summary>
public sealed record DeliveryConnectionDto(
    bool ModuleEnabled,
    string ModuleName,
    bool Enabled,
    string DeviceId,
    bool HasDeviceSecret,
    string RelayState,
    string CloudBaseUrl,
    IReadOnlyList<DeliveryChannelCardDto> Channels,
    string Message);

/// <summary>
/// Request that switches the relay link on or off. DeviceId and DeviceSecret may be null; the
/// length limits are checked only when a value is given.
/// </summary>
public sealed record UpdateDeliveryConnectionRequest
{
    public bool Enabled { get; init; }
    [StringLength(80)]
    public string? DeviceId { get; init; }
    /// <summary>
    /// At most 200 characters. Unlike the response, which only reports HasDeviceSecret, this
    /// request carries the secret itself.
    /// </summary>
    [StringLength(200)]
    public string? DeviceSecret { get; init; }
}

/// <summary>
/// ChannelStoreId is required and must be 1 to 128 characters.
/// </summary>
public sealed record SaveDeliveryChannelRequest
{
    // GUID partnera w aplikacji sklepu EasyRestaurant.
    [Required, StringLength(128, MinimumLength = 1)]
    public string ChannelStoreId { get; init; } = string.Empty;

    // Jednorazowo login i haslo z panelu partnera (Merchant Central). POS parkuje je
    // i przekazuje relayowi; store'y ich nie znaja.
    public Dictionary<string, string> Credentials { get; init; } = new();

    /// <summary>
    /// Defaults to true, so a save that omits Enabled switches the channel on.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

/// <summary>
/// Per-partner card. Supported, the setup hints and Fields describe how the channel is configured.
/// </summary>
public sealed record DeliveryChannelCardDto(
    DeliveryChannel Channel,
    string Name,
    ConnectionState State,
    string StateText,
    bool Supported,
    string Application,
    string WhereToFind,
    string StoreIdLabel,
    string StoreIdHint,
    string ChannelStoreId,
    IReadOnlyList<DeliveryChannelFieldDto> Fields,
    bool Enabled,
    string? LastError,
    DateTimeOffset? LastActivityAt,
    int MappedItems,
    bool AutoAccept);
