/*
 * View model behind the delivery platform settings screen: it loads a delivery connection DTO from
 * the owner's API, copies it into bindable properties and rebuilds one card per platform channel.
 * Connection and channel saves both build a request from the bound values and check for write
 * access. They then send it through the owner's runner and approval flow under the ManageSettings
 * permission. A completed result is reapplied and the owner's overview is reloaded. Channel cards
 * hold a back-reference to the parent and delegate saving to it, while each field model only
 * carries the user's typed value next to its DTO.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Paket servis platformları. Yönetici cihaz kimliğini, anahtarını ve platform
/// bilgilerini buraya girer. Sır değeri yanıtta dönmez; ekran yalnızca
/// "kayıtlı ••••" gösterir. Her değişiklik PIN onayı ister.
/// </summary>
public sealed partial class DeliverySetupModel : ObservableObject
{
    /// <summary>
    /// Supplies the API context, write access check, command runner and status messaging; a false
    /// result from Runner.Invoke ends a save before anything is applied.
    /// </summary>
    private readonly ConnectionsAdminSection _owner;

    public ObservableCollection<ChannelCardModel> Channels { get; } = new();

    [ObservableProperty] private string? _message;

    // Bağlantı
    [ObservableProperty] private bool _moduleEnabled = true;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string? _deviceId;
    [ObservableProperty] private string? _deviceSecret;
    [ObservableProperty] private string _secretText = "girilmedi";
    [ObservableProperty] private string? _relayText;
    [ObservableProperty] private string _relayKind = "Info";

    public DeliverySetupModel(ConnectionsAdminSection owner) => _owner = owner;

    public async Task LoadAsync(CancellationToken ct)
        => Apply(await _owner.Context.Api.GetDeliveryConnectionAsync(ct));

    internal void Apply(DeliveryConnectionDto d)
    {
        ModuleEnabled = d.ModuleEnabled;
        Message = d.Message;

        Enabled = d.Enabled;
        DeviceId = d.DeviceId;
        // Clearing the typed secret after every load or save leaves the box empty, so a later save
        // sends null for it unless a new value is typed.
        DeviceSecret = null;
        SecretText = d.HasDeviceSecret ? "kayıtlı ••••" : "girilmedi";

        // Example: RelayState "Timeout", DeviceId "abc", secret saved and Enabled true gives
        // "Bağlı değil (Timeout)." with Error; the same with Enabled false gives "Kapalı." with
        // Warning.
        var connected = d.RelayState == "Connected";
        RelayText = connected
            ? "Paket servis merkezine bağlı."
            : !d.HasDeviceSecret || string.IsNullOrWhiteSpace(d.DeviceId)
                ? "Cihaz kimliği ve anahtarı bekleniyor."
                : !d.Enabled ? "Kapalı." : $"Bağlı değil ({d.RelayState}).";
        // Açık ve anahtarı kayıtlı olup bağlanamayan bağlantı hata olarak gösterilir.
        RelayKind = connected
            ? "Success"
            : d.Enabled && d.HasDeviceSecret ? "Error" : "Warning";

        // Açık kart yeniden kurulunca kapanmasın.
        var open = Channels.Where(c => c.IsExpanded).Select(c => c.Channel).ToHashSet();
        // Expanded cards are matched by their Channel value because clearing discards the old card
        // instances.
        Channels.Clear();
        foreach (var card in d.Channels)
            Channels.Add(new ChannelCardModel(this, card) { IsExpanded = open.Contains(card.Channel) });
    }

    // ---- Komutlar ------------------------------------------------------------

    [RelayCommand]
    private async Task SaveConnectionAsync()
    {
        if (!_owner.CanWrite) { _owner.Say(Strings.Lic_ReadOnly); return; }
        // A blank secret box is sent as null, while DeviceId is only trimmed, so a blank id is
        // sent as an empty or whitespace-trimmed string.
        var request = new UpdateDeliveryConnectionRequest
        {
            Enabled = Enabled, DeviceId = DeviceId?.Trim(),
            DeviceSecret = string.IsNullOrWhiteSpace(DeviceSecret) ? null : DeviceSecret.Trim(),
        };
        // Stays null unless the approval completed, so a cancelled PIN prompt or failed call
        // returns without touching the screen.
        DeliveryConnectionDto? saved = null;
        if (!await _owner.Runner.Invoke(async ct =>
        {
            var r = await _owner.Context.Approvals.RunAsync(
                Galvotec.Pos.Contracts.Permission.ManageSettings, "Paket servis bağlantısını değiştirme",
                pin => _owner.Context.Api.SaveDeliveryConnectionAsync(request, pin, ct), forceApproval: true);
            if (r.Completed) saved = r.Value;
        }) || saved is null) return;
        // Applying the server's response rebuilds the cards from saved state before the overview
        // is refreshed.
        Apply(saved);
        _owner.Say("Paket servis bağlantısı kaydedildi.");
        await _owner.Runner.Invoke(_owner.LoadOverviewAsync);
    }

    /// <summary>
    /// Reached from a card's SaveCommand; validation runs before any approval prompt or request.
    /// </summary>
    internal async Task SaveChannelAsync(ChannelCardModel card)
    {
        if (!_owner.CanWrite) { _owner.Say(Strings.Lic_ReadOnly); return; }
        var problem = card.Validate();
        if (problem is not null) { _owner.Say(problem); return; }

        var request = card.BuildRequest();
        DeliveryConnectionDto? saved = null;
        if (!await _owner.Runner.Invoke(async ct =>
        {
            var r = await _owner.Context.Approvals.RunAsync(
                Galvotec.Pos.Contracts.Permission.ManageSettings, "Platform bilgilerini değiştirme",
                pin => _owner.Context.Api.SaveDeliveryChannelAsync(card.Channel, request, pin, ct), forceApproval: true);
            if (r.Completed) saved = r.Value;
        }) || saved is null) return;
        Apply(saved);
        _owner.Say($"{card.Name} bilgileri paket servis merkezine kaydedildi.");
        await _owner.Runner.Invoke(_owner.LoadOverviewAsync);
    }

    /// <summary>
    /// Unlike the saves, the test has no write access check or approval, and its message stays in
    /// RelayText only until the next Apply.
    /// </summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        DeliveryTestResultDto? result = null;
        if (!await _owner.Runner.Invoke(async ct => result = await _owner.Context.Api.TestDeliveryConnectionAsync(ct)) || result is null) return;
        RelayText = result.Message;
        RelayKind = result.Success ? "Success" : "Error";
        _owner.Say(result.Message);
    }
}

/// <summary>Tek platform kartı. Anahtar değerleri hiçbir zaman düz metinde dönmez.</summary>
public sealed partial class ChannelCardModel : ObservableObject
{
    private readonly DeliverySetupModel _owner;

    public DeliveryChannelCardDto Dto { get; }
    public DeliveryChannel Channel => Dto.Channel;
    public ObservableCollection<ChannelFieldModel> Fields { get; } = new();

    [ObservableProperty] private string? _channelStoreId;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private bool _isExpanded;

    public ChannelCardModel(DeliverySetupModel owner, DeliveryChannelCardDto dto)
    {
        _owner = owner;
        Dto = dto;
        _channelStoreId = dto.ChannelStoreId;
        // A card with no store id yet starts enabled; once an id exists, the DTO's Enabled flag is
        // used as is.
        _enabled = dto.Enabled || dto.ChannelStoreId is null;
        foreach (var f in dto.Fields)
            Fields.Add(new ChannelFieldModel(f));
    }

    public string Name => Dto.Name;
    public string StateText => Dto.StateText;
    public string StateKind => ConnectionsTexts.StateKind(Dto.State);
    /// <summary>
    /// Editing needs the platform to be supported and its state to be anything other than Disabled.
    /// </summary>
    public bool CanEdit => Dto.Supported && Dto.State != Galvotec.Pos.Contracts.Connections.ConnectionState.Disabled;

    public string Application => Dto.Application;
    public string WhereToFind => Dto.WhereToFind;
    /// <summary>
    /// The asterisk marks the store id as required, matching the check in Validate.
    /// </summary>
    public string StoreIdLabel => Dto.StoreIdLabel + " *";
    public string? LastError => Dto.LastError;
    public string InfoText
        => $"Menü eşleme: {Dto.MappedItems} ürün · Otomatik kabul: {(Dto.AutoAccept ? "açık" : "kapalı")}"
           + (Dto.LastActivityAt is { } la ? " · Son etkinlik " + ConnectionsTexts.Date(la) : string.Empty);

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private Task SaveAsync() => _owner.SaveChannelAsync(this);

    /// <summary>
    /// Only non-blank fields go into Credentials, so a saved secret left blank is not sent;
    /// ToDictionary throws if two fields share a Key.
    /// </summary>
    internal SaveDeliveryChannelRequest BuildRequest() => new()
    {
        ChannelStoreId = (ChannelStoreId ?? string.Empty).Trim(),
        Enabled = Enabled,
        Credentials = Fields
            .Where(f => !string.IsNullOrWhiteSpace(f.Value))
            .ToDictionary(f => f.Field.Key, f => f.Value!.Trim()),
    };

    internal string? Validate()
    {
        if (string.IsNullOrWhiteSpace(ChannelStoreId)) return Dto.StoreIdLabel + " gerekli.";
        // A required field counts as missing only when nothing is saved for it and nothing was
        // typed, e.g. a saved key may stay blank.
        var missing = Fields.Where(f => f.Field.Required && !f.Field.Saved && string.IsNullOrWhiteSpace(f.Value)).Select(f => f.Field.Label).ToList();
        return missing.Count == 0 ? null : "Eksik: " + string.Join(", ", missing);
    }
}

/// <summary>Bir platform bilgi alanı. Sırrın değeri döndürülmez; yalnızca kayıtlı olup olmadığı gösterilir.</summary>
public sealed partial class ChannelFieldModel : ObservableObject
{
    public ChannelFieldModel(DeliveryChannelFieldDto f) => Field = f;

    public DeliveryChannelFieldDto Field { get; }
    public string Label => Field.Label + (Field.Required ? " *" : string.Empty);
    public bool IsSecret => Field.Secret;
    public bool IsPlain => !Field.Secret;
    public string? Hint => Field.Hint;
    /// <summary>
    /// Shows whether a value is stored without revealing it.
    /// </summary>
    public string SavedText => Field.Saved ? "kayıtlı ••••" : "girilmedi";

    /// <summary>
    /// Holds only what the user types; it is never filled from the DTO.
    /// </summary>
    [ObservableProperty] private string? _value;
}
