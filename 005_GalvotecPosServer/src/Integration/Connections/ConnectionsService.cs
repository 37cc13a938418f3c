/*
 * Builds the status cards for fiscal device, delivery marketplaces, loyalty cloud, cloud backup
 * and printers, and reads, saves and tests the settings behind each of them. OverviewAsync awaits
 * each card in turn, and most cards are built from the same Get… method that feeds that
 * integration's own detail view, so a card and its detail page agree. The delivery and loyalty
 * saves follow one order: write the store record through the shared PosDbContext, keep any secret
 * apart in IntegrationSecrets, evict the options cache, add an audit event, call SaveChangesAsync,
 * and return a freshly read view. Saving fiscal settings is gated by vendor, licence, address and
 * department checks and by the pending-sale check. The fiscal and pending-sale probes each run
 * under their own deadline and report failure as a result instead of throwing.
 */
using System.ComponentModel;
using System.IO.Ports;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Channels;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>
/// The Connections page's behaviour: the status cards (fiscal, delivery,
/// loyalty, backup, printing), the fiscal settings, the fiscal test, the
/// pending-sale view and the COM-port list. Every entry points at a
/// server-backed feature that already existed — this service gathers and
/// presents them, it does not duplicate what those features do.
/// </summary>
public sealed class ConnectionsService
{
    /// <summary>
    /// Shared by every save path. Audit events are added to it and committed by the same
    /// SaveChangesAsync call as the store write.
    /// </summary>
    private readonly PosDbContext _db;
    private readonly FiscalRuntime _fiscal;
    private readonly IFiscalGateway _gateway;
    private readonly Galvotec.Pos.Fiscal.IFiscalDevice _device;
    private readonly ServerLicense _license;
    private readonly IOptionsMonitor<DeliveryOptions> _delivery;
    /// <summary>
    /// Removing the default-name entry from this cache makes _delivery rebuild DeliveryOptions on
    /// its next CurrentValue read, so a save takes effect without a restart.
    /// </summary>
    private readonly IOptionsMonitorCache<DeliveryOptions> _deliveryCache;
    private readonly DeliveryConnectionStore _deliveryStore;
    private readonly DeliveryRelayHost _relay;
    private readonly DeliveryChannelAccounts _accounts;
    private readonly DeliveryOrderService _orders;
    /// <summary>
    /// Holds the delivery device secret and the loyalty API key outside the store records. Saves
    /// only ever set a value here and never clear one.
    /// </summary>
    private readonly IntegrationSecrets _secrets;
    private readonly IOptionsMonitor<LoyaltyOptions> _loyalty;
    private readonly IOptionsMonitorCache<LoyaltyOptions> _loyaltyCache;
    private readonly LoyaltyConnectionStore _loyaltyStore;
    private readonly ILoyaltyClient _loyaltyClient;
    private readonly BackupManager _backup;
    private readonly IBackupUploader _uploader;
    private readonly RecoveryKitService _recovery;
    private readonly PrintingHost _printing;
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional. When it is absent, SaveFiscalAsync falls back to its own PendingFiscalOrdersAsync
    /// query to refuse the change.
    /// </summary>
    private readonly FiscalModeGuard? _modeGuard;

    /// <summary>
    /// The {0} placeholder is filled with the pending order numbers joined by ", ". For example,
    /// orders 12 and 15 give "no: 12, 15".
    /// </summary>
    internal const string PendingFiscalSaleMessage = "Yazarkasa ile modunda ödemesi alınmış ya da fişi denenmiş, fişi kesilmemiş açık adisyon var (no: {0}). Önce bu adisyonların fişini yazarkasadan kesin ya da yetkiliyle ödemelerini geri alıp iptal edin; sonra çalışma biçimini değiştirin.";
    public const string FreePlanCloudLocked = "Pelrito Standart pakette";
    public const string FreePlanCloudHint = "Bulut yedek Pelrito Standart pakette. Pelrito Deneme'de yedekleriniz bu bilgisayarda otomatik alınır; harici klasöre de kopyalayabilirsiniz.";
    public const string TrialFiscalSupportText = "Pelrito Deneme'de yazarkasa bağlantısı destekli kurulumla açılır: \"Yazarkasa bağlantısı için destek isteyin\" düğmesine basın, destek ekibimiz uzaktan kurar.";
    public const string CloudCannotBeDisabled = "Bulut yedek standarttır, kapatılamaz.";

    /// <summary>
    /// Only modeGuard has a default. Every other dependency must be supplied.
    /// </summary>
    public ConnectionsService(
        PosDbContext db,
        FiscalRuntime fiscal,
        IFiscalGateway gateway,
        Galvotec.Pos.Fiscal.IFiscalDevice device,
        ServerLicense license,
        IOptionsMonitor<DeliveryOptions> delivery,
        IOptionsMonitorCache<DeliveryOptions> deliveryCache,
        DeliveryConnectionStore deliveryStore,
        DeliveryRelayHost relay,
        DeliveryChannelAccounts accounts,
        DeliveryOrderService orders,
        IntegrationSecrets secrets,
        BackupManager backup,
        IBackupUploader uploader,
        RecoveryKitService recovery,
        PrintingHost printing,
        TimeProvider time,
        IOptionsMonitor<LoyaltyOptions> loyalty,
        IOptionsMonitorCache<LoyaltyOptions> loyaltyCache,
        LoyaltyConnectionStore loyaltyStore,
        ILoyaltyClient loyaltyClient,
        FiscalModeGuard? modeGuard = null)
    {
        _modeGuard = modeGuard;
        _db = db;
        _fiscal = fiscal;
        _gateway = gateway;
        _device = device;
        _license = license;
        _delivery = delivery;
        _deliveryCache = deliveryCache;
        _deliveryStore = deliveryStore;
        _relay = relay;
        _accounts = accounts;
        _orders = orders;
        _secrets = secrets;
        _loyalty = loyalty;
        _loyaltyCache = loyaltyCache;
        _loyaltyStore = loyaltyStore;
        _loyaltyClient = loyaltyClient;
        _backup = backup;
        _uploader = uploader;
        _recovery = recovery;
        _printing = printing;
        _time = time;
    }

    /// <summary>
    /// Supplies the licence module's display name, which the licence and module-off messages below
    /// splice between their prefix and suffix texts.
    /// </summary>
    private static string ModuleName(LicenseModule module) =>
        ModuleCatalog.DisplayName(module);

    // ------------------------------------------------------------------
    // Connections overview — one card per integration, assembled from the
    // features that already know their own state.
    // ------------------------------------------------------------------

    /// <summary>The status cards, each with a plain-Turkish detail and a simple
    /// action when something needs attention.</summary>
    public async Task<ConnectionsOverviewDto> OverviewAsync(CancellationToken ct)
    {
        // The cards are awaited one after another. The final list order is fiscal, delivery,
        // loyalty, backup, then printing, which is built synchronously from the in-memory printer
        // settings.
        var fiscal = await FiscalCardAsync(ct);
        var delivery = await DeliveryCardAsync(ct);
        var loyalty = await LoyaltyCardAsync(ct);
        var backup = await BackupCardAsync(ct);
        return new ConnectionsOverviewDto(
            [fiscal, delivery, loyalty, backup, PrintingCard()], _time.GetUtcNow());
    }

    private async Task<ConnectionCardDto> FiscalCardAsync(CancellationToken ct)
    {
        // The gateway status is read before the trial check. On a trial licence this read still
        // happens, even though the trial branch ignores the result.
        FiscalStatusDto status = await _gateway.GetStatusAsync(ct);
        var (state, value, description, action) = FiscalCardDetail(status);
        return new ConnectionCardDto(L.Lit("Yazarkasa"),
            L.Lit("ÖKC cihazı, Z raporu ve fiş durumu"),
            state, value, description, action);
    }

    /// <summary>The fiscal card's display state, with a plain next step.</summary>
    private (ConnectionState State, string Value, string? Description, string? Action)
        FiscalCardDetail(FiscalStatusDto status)
    {
        // A trial licence takes precedence over every saved mode and device state. The card always
        // shows the simulator text and the support action.
        if (_license.Current.IsTrial)
        {
            return (ConnectionState.Info,
                Tr.TrialSimulatorActive,
                Tr.TrialFiscalSupport,
                Tr.TrialFiscalSupportAction);
        }

        // Without a saved record, mode stays null, so neither mode branch matches and the card is
        // decided by the live gateway status below. The same happens for any mode other than
        // Training or Device.
        var mode = _fiscal.Record is null ? (FiscalMode?)null : _fiscal.Mode;
        if (mode == FiscalMode.Training)
        {
            return (ConnectionState.Connected, Tr.FiscalModeSimulator,
                Tr.FiscalModeSimulatorDetail, Tr.FiscalChangeModeAction);
        }

        if (mode == FiscalMode.Device)
        {
            return (ConnectionState.Connected, Tr.FiscalModeFiscalRequired,
                Tr.FiscalModeFiscalRequiredDetail, Tr.FiscalModeFiscalRequiredAction);
        }

        // An unconfigured device is shown as a warning, with the gateway's own description as the
        // detail.
        if (!status.IsConfigured)
        {
            return (ConnectionState.Warning, Tr.ConnectionsFiscalNotConfigured,
                status.Description, Tr.ConnectionsFiscalConfigureAction);
        }

        // An unreachable device becomes an error card whose action asks the operator to check
        // again.
        if (status.Health == FiscalHealthStatus.Unavailable)
            return (ConnectionState.Error, Tr.ConnectionsConnectionError, status.Description, Tr.ConnectionsFiscalRecheckAction);

        // The "connected" state text is replaced by the device-ready text, and any other state
        // string is shown as it is.
        var state = status.ConnectionState == Tr.StateNameConnected
            ? Tr.FiscalDeviceReady
            : status.ConnectionState;
        // For example, vendor "X" with a connected state and Z number 42 gives "X · <ready text> ·
        // Z#42". Without a Z number the last segment is dropped.
        string description = status.Vendor + " · " + state
                       + (status.CurrentZNo is { } z ? $" · Z#{z}" : string.Empty);
        // A Degraded device still shows as connected, but its status description becomes the
        // action hint. A fully healthy device gets no action.
        return (ConnectionState.Connected, Tr.state_connected, description,
            status.Health == FiscalHealthStatus.Degraded ? status.Description : null);
    }

    private async Task<ConnectionCardDto> DeliveryCardAsync(CancellationToken ct)
    {
        // Without the delivery licence, the card is disabled and the action points at the licence.
        // No cloud or relay call is made in that case.
        if (!_license.Has(LicenseModule.Delivery))
        {
            return new ConnectionCardDto(Tr.ConnectionsDeliveryTitle, Tr.ConnectionsDeliverySubtitle,
                ConnectionState.Disabled, Tr.state_disabled,
                Tr.ConnectionsDeliveryModulePrefix + ModuleName(LicenseModule.Delivery) + Tr.ConnectionsDeliveryModuleSuffix,
                Tr.ConnectionsDeliveryLicenseAction);
        }

        DeliveryConnectionDto delivery = await GetDeliveryAsync(ct);
        // Counted here but only used by the final card, after the configuration and relay checks
        // have passed.
        int connected = delivery.Channels.Count(c => c.State == ConnectionState.Connected);
        // The enabled flag, a stored device secret and a non-blank device id are all required.
        // Missing any one of them yields the same not-configured warning.
        if (!delivery.Enabled || !delivery.HasDeviceSecret || string.IsNullOrWhiteSpace(delivery.DeviceId))
        {
            return new ConnectionCardDto(Tr.ConnectionsDeliveryTitle, Tr.ConnectionsDeliverySubtitle,
                ConnectionState.Warning, Tr.state_not_configured,
                Tr.ConnectionsDeliveryNotConfiguredDetail, Tr.ConnectionsDeliveryConfigureAction);
        }

        // The relay state is compared as text. The relay enum's ToString output must match
        // Tr.StateNameConnected for the connected path to be taken.
        if (delivery.RelayState != Tr.StateNameConnected)
        {
            return new ConnectionCardDto(Tr.ConnectionsDeliveryTitle, Tr.ConnectionsDeliverySubtitle,
                ConnectionState.Error, Tr.state_offline,
                Tr.ConnectionsRelayStatePrefix + delivery.RelayState + Tr.ConnectionsRelayStateSuffix,
                Tr.ConnectionsCheckInternetAction);
        }

        // For example, two connected channels give a Connected card with the value "2" plus the
        // suffix and no action. Zero channels give a warning with the add-channel action.
        return new ConnectionCardDto(Tr.ConnectionsDeliveryTitle, Tr.ConnectionsDeliverySubtitle,
            connected > 0 ? ConnectionState.Connected : ConnectionState.Warning,
            connected > 0 ? Tr.state_connected : Tr.ConnectionsDeliveryNoChannel,
            $"{connected}{Tr.ConnectionsDeliveryChannelsSuffix}",
            connected == 0 ? Tr.ConnectionsDeliveryAddChannelAction : null);
    }

    public async Task<DeliveryConnectionDto> GetDeliveryAsync(CancellationToken ct)
    {
        // Reads the options as they are now. After a save, the cache eviction in SaveDeliveryAsync
        // makes this reflect the new record.
        DeliveryOptions options = _delivery.CurrentValue;
        bool module = _license.Has(LicenseModule.Delivery);
        bool hasSecret = _secrets.Has(IntegrationSecrets.DeliveryDeviceSecret, options.DeviceSecret);
        // The cloud channel list is requested only when the module is licensed, a device secret is
        // stored and the device id is non-blank. Otherwise cloud stays null, meaning the cloud was
        // not asked. ListAsync may itself return null, which later yields the cloud-unavailable
        // message.
        IReadOnlyList<CloudChannelStore>? cloud = module && hasSecret && !string.IsNullOrWhiteSpace(options.DeviceId)
            ? await _accounts.ListAsync(ct)
            : null;
        // The auto-accept settings and all menu mappings (null means no channel filter) are loaded
        // once and shared by every channel row built below.
        DeliveryAutoAcceptDto auto = await _orders.GetAutoAcceptAsync(ct);
        IReadOnlyList<ChannelMenuMappingDto> mappings = await _orders.ListMenuMappingsAsync(null, ct);
        // The relay state is captured once as text, so every channel row and the returned DTO see
        // the same value.
        string relayState = _relay.State.ToString();

        // Each marketplace is its own connection, so the result carries one row
        // per channel rather than collapsing them into a single "ready" — the
        // operator sees exactly which channels are connected and which need a
        // credential, without opening the page.
        var channels = ChannelOnboarding.All
            .Select(g =>
            {
                // Matches the cloud record by channel. With no cloud list, or no entry for this
                // channel, the record is null and all record-based fields fall back to null or
                // false.
                CloudChannelStore? record = cloud?.FirstOrDefault(c => c.Channel == g.Channel);
                // A plain numeric cast between the onboarding channel kind and the contract enum,
                // so both enums must keep the same underlying values.
                Galvotec.Pos.Contracts.Delivery.DeliveryChannel contract = (Galvotec.Pos.Contracts.Delivery.DeliveryChannel)g.Channel;
                // cloudListed tells ChannelState whether a missing record means "not set up in the
                // cloud" or "cloud not reachable".
                var (state, value) = ChannelState(g, record, module, cloud is not null, relayState);
                // Saved is true only for field keys the cloud record reports among its credential
                // keys. This lets the page show which credentials are already stored.
                var fields = g.Fields.Select(f => new DeliveryChannelFieldDto(
                    f.Key, f.Label, f.Secret, f.Required, f.Hint,
                    Saved: record?.CredentialKeys.Contains(f.Key) ?? false)).ToList();
                // MappedItems counts the menu mappings for this channel. AutoAccept holds when
                // auto-accept is on and its channel list is either empty, which means every
                // channel, or contains this channel.
                return new DeliveryChannelCardDto(
                    contract, g.Name, state, value, g.Supported, g.Application,
                    g.WhereToFind, g.StoreIdLabel, g.StoreIdHint,
                    record?.ChannelStoreId, fields,
                    Enabled: record?.Enabled ?? false,
                    LastError: record?.LastError,
                    LastActivityAt: record?.LastPolledAt,
                    MappedItems: mappings.Count(m => m.Channel == contract),
                    AutoAccept: auto.Enabled && (auto.Channels.Count == 0 || auto.Channels.Contains(contract)));
            })
            .ToList();

        // Why the module is off until the licence allows it, or what is
        // missing before the marketplaces can be reached.
        string? message = !module
            ? Tr.ConnectionsModulePrefix + ModuleName(LicenseModule.Delivery) + Tr.ConnectionsModuleOffSuffix
            : !hasSecret || string.IsNullOrWhiteSpace(options.DeviceId)
                ? Tr.ConnectionsDeliveryNotConfigured
                : cloud is null ? Tr.DeliveryCloudListUnavailable : null;

        // The returned DTO reports options.Enabled and the device id as saved, whether or not the
        // cloud could be reached.
        return new DeliveryConnectionDto(
            module, ModuleName(LicenseModule.Delivery), options.Enabled,
            options.DeviceId, hasSecret, relayState, options.CloudBaseUrl, channels, message);
    }

    /// <summary>One marketplace's own state.</summary>
    private static (ConnectionState State, string Value) ChannelState(
        ChannelOnboarding.Guide guide, CloudChannelStore? record, bool module, bool cloudListed, string relayState)
    {
        // The checks run in order and the first match wins. For example, an enabled record with no
        // error while the relay is in any non-connected state ends at the last line as an error
        // saying the cloud relay is unreachable.
        if (!module)
            return (ConnectionState.Disabled, Tr.state_disabled);
        if (!guide.Supported)
            return (ConnectionState.Locked, Tr.state_unsupported);
        // Without a record, the text depends on whether the cloud list was fetched: fetched means
        // not configured, and not fetched means unknown.
        if (record is null)
            return (ConnectionState.Warning, cloudListed ? Tr.DeliveryChannelNotConfigured : Tr.DeliveryChannelCloudUnknown);
        if (!record.Enabled)
            return (ConnectionState.Info, Tr.DeliveryChannelOff);
        // Any recorded last error marks the channel as an error, even while the relay is
        // connected.
        if (record.LastError is not null)
            return (ConnectionState.Error, Tr.ConnectionsConnectionError);
        return relayState == Tr.StateNameConnected
            ? (ConnectionState.Connected, Tr.state_connected)
            : (ConnectionState.Error, Tr.CloudRelayUnreachable);
    }

    /// <summary>
    /// Applies the delivery device settings, then reconnects the relay so the new credentials are
    /// used at once.
    /// </summary>
    public async Task<DeliveryConnectionDto> SaveDeliveryAsync(UpdateDeliveryConnectionRequest r, string by, CancellationToken ct)
    {
        // The device id is trimmed, and a blank id is stored as null.
        await _deliveryStore.SaveAsync(_db,
            new DeliveryConnectionStore.Record(r.Enabled, TrimOrNull(r.DeviceId)), by, _time.GetUtcNow(), ct);
        // A blank secret in the request keeps the stored one. Only a non-blank value overwrites
        // it.
        if (!string.IsNullOrWhiteSpace(r.DeviceSecret))
            _secrets.Set(IntegrationSecrets.DeliveryDeviceSecret, r.DeviceSecret);
        // Must come after the store write so that the next CurrentValue read rebuilds the options
        // from the new record.
        _deliveryCache.TryRemove(Options.DefaultName);
        // The audit entry notes only whether the secret changed, never its value.
        _db.AddSecurityEvent(Tr.AuditDeliveryConnectionSaved, Tr.PermDelivery, r.Enabled ? Tr.state_enabled : Tr.AuditDisabled,
            new { by, secretChanged = !string.IsNullOrWhiteSpace(r.DeviceSecret) });
        // Commits the audit event before the reconnect is attempted.
        await _db.SaveChangesAsync(ct);
        // A failed reconnect does not fail the save, because the settings are already committed.
        // Cancellation still propagates, and the returned view shows the relay state the operator
        // can act on.
        try
        {
            await _relay.ReconnectNowAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        // Rebuilds the full delivery view, channels included, from the reloaded options.
        return await GetDeliveryAsync(ct);
    }

    /// <summary>Saves one marketplace's store id and credentials; only the
    /// keys that channel declares for a restaurant are kept.</summary>
    public async Task<DeliveryConnectionDto> SaveChannelAsync(
        Galvotec.Pos.Contracts.Delivery.DeliveryChannel channel, SaveDeliveryChannelRequest r, string by, CancellationToken ct)
    {
        // A missing licence is an error here, unlike the status views, which only report it.
        if (!_license.Has(LicenseModule.Delivery))
            throw new DomainException(Tr.ErrorModuleNotLicensed, new object[] { ModuleName(LicenseModule.Delivery) });

        // The contract value is cast to the onboarding kind. Enum.IsDefined rejects numbers that
        // name no kind, before the channel's guide and keys are looked up.
        var kind = (DeliveryChannelKind)channel;
        if (!Enum.IsDefined(kind))
            throw new NotFoundException(Tr.EntityDeliveryChannel, channel.ToString());

        ChannelOnboarding.Guide guide = ChannelOnboarding.For(kind);
        // Credentials are filtered to the keys the channel declares for a restaurant. Blank values
        // are dropped and the rest are trimmed. For example, if only "apiKey" is declared,
        // {apiKey:" k ", other:"v"} is saved as {apiKey:"k"}.
        IReadOnlySet<string> allowed = ChannelOnboarding.RestaurantKeys(kind);
        var credentials = r.Credentials
            .Where(kv => allowed.Contains(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
        // The store id is trimmed before it is saved to the cloud account.
        await _accounts.SaveAsync(kind, r.ChannelStoreId.Trim(), credentials, r.Enabled, ct);
        // The audit entry records the credential key names and the enabled flag, but none of the
        // credential values.
        _db.AddSecurityEvent(Tr.AuditDeliveryChannelSaved, Tr.PermDeliveryChannels, guide.Name,
            new { by, keys = credentials.Keys.ToList(), r.Enabled });
        await _db.SaveChangesAsync(ct);
        return await GetDeliveryAsync(ct);
    }

    /// <summary>Brings the relay up if it is down, waits a few seconds for it,
    /// and reports how many marketplace stores the cloud lists.</summary>
    public async Task<DeliveryTestResultDto> TestDeliveryAsync(CancellationToken ct)
    {
        // Each guard returns a failed result with the current relay state instead of throwing.
        // They are checked in order: licence, relay configuration, then the enabled flag.
        if (!_license.Has(LicenseModule.Delivery))
            return new DeliveryTestResultDto(false, Tr.ConnectionsModulePrefix + ModuleName(LicenseModule.Delivery) + Tr.ConnectionsLicenseRequired, _relay.State.ToString());
        if (!_relay.IsConfigured)
            return new DeliveryTestResultDto(false, Tr.DeliveryRelayNotConfigured, _relay.State.ToString());
        if (!_delivery.CurrentValue.Enabled)
            return new DeliveryTestResultDto(false, Tr.ConnectionsDeliveryDisabled, _relay.State.ToString());

        // If the relay is down, a reconnect is requested and the state is polled up to 16 times at
        // 500 ms intervals, which allows at most about 8 seconds.
        if (_relay.State != RelayConnectionState.Connected)
        {
            await _relay.ReconnectNowAsync(ct);
            for (int i = 0; i < 16 && _relay.State != RelayConnectionState.Connected; i++)
                await Task.Delay(500, ct);
        }

        // Still not connected after the wait, so the test fails with the no-connection text.
        if (_relay.State != RelayConnectionState.Connected)
            return new DeliveryTestResultDto(false, Tr.CloudRelayNoConnection, _relay.State.ToString());

        // A null list still counts as success, because the relay is up. The result then uses the
        // "ok, no list" text instead of a store count.
        IReadOnlyList<CloudChannelStore>? stores = await _accounts.ListAsync(ct);
        return new DeliveryTestResultDto(true,
            stores is not null
                ? $"{Tr.DeliveryTestOkPrefix}{stores.Count}{Tr.DeliveryTestOkSuffix}"
                : Tr.DeliveryTestOkNoList,
            _relay.State.ToString());
    }

    /// <summary>
    /// The card is built from GetLoyaltyAsync. It checks the licence first, then the enabled flag
    /// and the key, then whether the cloud is reachable.
    /// </summary>
    private async Task<ConnectionCardDto> LoyaltyCardAsync(CancellationToken ct)
    {
        LoyaltyConnectionDto loyalty = await GetLoyaltyAsync(ct);
        if (!loyalty.ModuleEnabled)
        {
            // The action text tells the operator which licence module is missing.
            return new ConnectionCardDto(
                L.Lit("Sadakat"),
                L.Lit("Cloud sadakat motoru, kart okuma, QR müşteri"),
                ConnectionState.Disabled, Tr.state_disabled, Tr.ConnectionsLoyaltyModuleOff,
                Tr.ConnectionsModulePrefix + loyalty.ModuleName + Tr.ConnectionsLoyaltyLicenseSuffix);
        }

        // A disabled connection and a missing API key produce the same not-configured warning.
        if (!loyalty.Enabled || !loyalty.HasApiKey)
        {
            return new ConnectionCardDto(
                L.Lit("Sadakat"),
                L.Lit("Cloud sadakat motoru, kart okuma, QR müşteri"),
                ConnectionState.Warning, Tr.state_not_configured, Tr.ConnectionsLoyaltyNotReady,
                Tr.ConnectionsLoyaltyConfigureAction);
        }

        // The online flag from GetLoyaltyAsync alone decides between the connected card and the
        // offline card with its check-internet action.
        return loyalty.Online
            ? new ConnectionCardDto(
                L.Lit("Sadakat"),
                L.Lit("Cloud sadakat motoru, kart okuma, QR müşteri"),
                ConnectionState.Connected, Tr.state_connected, Tr.ConnectionsLoyaltyOnline, null)
            : new ConnectionCardDto(
                L.Lit("Sadakat"),
                L.Lit("Cloud sadakat motoru, kart okuma, QR müşteri"),
                ConnectionState.Error, Tr.state_offline, Tr.ConnectionsLoyaltyOffline,
                Tr.ConnectionsCheckInternetAction);
    }

    public async Task<LoyaltyConnectionDto> GetLoyaltyAsync(CancellationToken ct)
    {
        LoyaltyOptions options = _loyalty.CurrentValue;
        bool module = _license.Has(LicenseModule.Loyalty);
        // IsConfigured on the client stands for "an API key is present". The key value itself is
        // never read here.
        bool hasKey = _loyaltyClient.IsConfigured;
        // Online requires the enabled flag and a key. Then a contact less than 60 seconds old is
        // enough without a network call, and only otherwise is the cloud pinged. For example,
        // contact 30 s ago counts as online with no ping, while contact 90 s ago, or none at all,
        // triggers PingAsync.
        bool online = options.Enabled && hasKey
            && (_loyaltyClient.LastContactAt is { } last
                && DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(60) || await _loyaltyClient.PingAsync(ct));
        // Only a missing licence produces a message here. A disabled or offline connection is
        // shown through the flags instead.
        string? message = !module
            ? Tr.ConnectionsModulePrefix + ModuleName(LicenseModule.Loyalty) + Tr.ConnectionsModuleOffSuffix
            : null;
        return new LoyaltyConnectionDto(
            module, ModuleName(LicenseModule.Loyalty), options.Enabled, hasKey,
            options.CloudBaseUrl, online, _loyaltyClient.LastContactAt, message);
    }

    /// <summary>
    /// Saves the loyalty cloud connection and puts it into effect at once.
    /// Writing the key is audited; only that it was provided is recorded,
    /// never the key itself.
    /// </summary>
    public async Task<LoyaltyConnectionDto> SaveLoyaltyAsync(UpdateLoyaltyConnectionRequest r, string by, CancellationToken ct)
    {
        // The key is trimmed. A null or empty key means "keep the stored key" and skips the format
        // check.
        string? key = r.ApiKey?.Trim();
        // A provided key must start with the default prefix, compared ordinally and so
        // case-sensitively. Otherwise the request fails on the apiKey field before anything is
        // written.
        if (!string.IsNullOrEmpty(key) && !key.StartsWith(Galvotec.Pos.Contracts.Licensing.LoyaltyHelper.DefaultKeyPrefix, StringComparison.Ordinal))
        {
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                [L.Lit("apiKey")] = [Tr.LoyaltyInvalidKeyFormat],
            });
        }

        // The store record carries only the enabled flag. The key goes to IntegrationSecrets.
        await _loyaltyStore.SaveAsync(_db,
            new LoyaltyConnectionStore.Record(r.Enabled), by, _time.GetUtcNow(), ct);
        if (!string.IsNullOrEmpty(key))
            _secrets.Set(IntegrationSecrets.LoyaltyApiKey, key);
        // Evicted after the store write so that the next _loyalty.CurrentValue read sees the new
        // enabled flag.
        _loyaltyCache.TryRemove(Options.DefaultName);
        // Records only whether a key was supplied, never the key itself.
        _db.AddSecurityEvent("loyalty.connection.saved", Tr.PermLoyalty, r.Enabled ? Tr.state_enabled : Tr.AuditDisabled,
            new { by, keyChanged = !string.IsNullOrEmpty(key) });
        await _db.SaveChangesAsync(ct);
        // The returned view may ping the cloud to fill its online flag.
        return await GetLoyaltyAsync(ct);
    }

    /// <summary>Pings the cloud with the stored key and reports the outcome,
    /// or a plain note about why it cannot be tried.</summary>
    public async Task<LoyaltyTestResultDto> TestLoyaltyAsync(CancellationToken ct)
    {
        // The guards run in order: licence, enabled flag, stored key. Each returns a failed result
        // with its own reason instead of throwing.
        if (!_license.Has(LicenseModule.Loyalty))
            return new LoyaltyTestResultDto(false, Tr.ConnectionsModulePrefix + ModuleName(LicenseModule.Loyalty) + Tr.ConnectionsLicenseRequired);
        if (!_loyalty.CurrentValue.Enabled)
            return new LoyaltyTestResultDto(false, Tr.ConnectionsLoyaltyDisabled);
        if (!_loyaltyClient.IsConfigured)
            return new LoyaltyTestResultDto(false, Tr.ConnectionsLoyaltyNotConfigured);

        // Unlike GetLoyaltyAsync, this always pings and does not reuse a recent contact time.
        bool ok = await _loyaltyClient.PingAsync(ct);
        return new LoyaltyTestResultDto(ok,
            ok ? Tr.ConnectionsLoyaltyConnected : Tr.CloudUnreachable);
    }

    private async Task<ConnectionCardDto> BackupCardAsync(CancellationToken ct)
    {
        // All backup card states come from GetCloudBackupAsync, so the card and the backup page
        // share one status.
        CloudBackupStatusDto status = await GetCloudBackupAsync(ct);

        // The reminder text — shown only when the operator has NOT confirmed a
        // kit. Empty once the guarantee is met.
        string? reminder = status.Recovery.ReminderDue || !status.HasPassphrase
            ? status.Recovery.ReminderText
            : null;

        // A free plan without the module shows as locked rather than merely disabled, with the
        // free-plan note as its action.
        if (!status.ModuleEnabled && status.FreePlan)
        {
            return new ConnectionCardDto(
                L.Lit("Bulut yedek"), L.Lit("Şifreli yedeğin gideceği yer"),
                ConnectionState.Disabled, Tr.state_locked, Tr.OffSiteCloudLockedNote, Tr.OffSiteCloudLockedFree);
        }

        // Any other missing licence shows as disabled, and the action names the module to license.
        if (!status.ModuleEnabled)
        {
            return new ConnectionCardDto(
                L.Lit("Bulut yedek"), L.Lit("Şifreli yedeğin gideceği yer"),
                ConnectionState.Disabled, Tr.state_disabled, Tr.ConnectionsCloudUploadDisabled,
                Tr.ConnectionsModulePrefix + status.ModuleName + Tr.ConnectionsCloudLockedSuffix);
        }

        // Upload turned off is a warning with no action.
        if (!status.UploadEnabled)
        {
            return new ConnectionCardDto(
                L.Lit("Bulut yedek"), L.Lit("Şifreli yedeğin gideceği yer"),
                ConnectionState.Warning, Tr.state_warning, Tr.ConnectionsCloudOffline, null);
        }

        // A stored error counts only while uploads are still pending. An old error with nothing
        // pending falls through to the last-upload card.
        if (status.LastError is not null && status.PendingUploads > 0)
        {
            return new ConnectionCardDto(
                L.Lit("Bulut yedek"), L.Lit("Şifreli yedeğin gideceği yer"),
                ConnectionState.Error, Tr.ConnectionsCloudUploadFailing, status.LastError,
                reminder ?? Tr.ConnectionsCloudUploadRetry);
        }

        // With no upload yet, the card is a warning with the upload action, unless a recovery
        // reminder replaces that action. Otherwise the last upload time is converted to local time
        // and formatted in the configured culture.
        return new ConnectionCardDto(
            L.Lit("Bulut yedek"), L.Lit("Şifreli yedeğin gideceği yer"),
            status.LastUploadAt is null ? ConnectionState.Warning : ConnectionState.Connected,
            status.LastUploadAt is null ? Tr.ConnectionsCloudNoUploadYet : Tr.state_connected,
            status.LastUploadAt is { } at
                ? Tr.lastUploadPrefix + at.ToLocalTime().ToString(Tr.CloudBackupLastTimeFormat, System.Globalization.CultureInfo.GetCultureInfo(Tr.CloudBackupCultureTag))
                : Tr.ConnectionsCloudNoUploadYetDetail,
            reminder ?? (status.LastUploadAt is null ? Tr.ConnectionsCloudUploadAction : null));
    }

    // ------------------------------------------------------------------
    // Cloud backup — status, manual upload, listing and restore.
    // ------------------------------------------------------------------

    public async Task<CloudBackupStatusDto> GetCloudBackupAsync(CancellationToken ct)
    {
        // The settings give the enabled flag, URL, passphrase presence and last success. The
        // upload state is loaded from the local backup directory.
        var settings = await _backup.GetSettingsAsync(ct);
        CloudBackupUploader.UploadState state = CloudBackupUploader.LoadState(_backup.LocalDirectory);
        bool module = _license.Has(LicenseModule.CloudBackup);
        RecoveryStatusDto recovery = await _recovery.StatusAsync(ct);
        bool cloudAvailable = _uploader.IsAvailable;
        // The free-plan case applies only when the cloud backup module is missing. A licensed
        // module never counts as free.
        bool free = !module && _license.IsFreePlan;
        // Messages are chosen in priority order: free plan, missing module, uploader unavailable,
        // missing passphrase. Null means none of these applies.
        string? message = free
            ? Tr.OffSiteCloudLockedFree
            : !module
                ? Tr.ConnectionsModulePrefix + ModuleName(LicenseModule.CloudBackup) + Tr.OffSiteCloudLockedSuffix
            : !cloudAvailable
            ? Tr.OffSiteCloudUnavailable
            : !settings.HasPassphrase
            ? Tr.ConnectionsBackupPassphraseMissing
            : null;

        // A second read, of the raw settings record, feeds CloudState together with the current
        // time.
        BackupSettingsRecord record = await _backup.LoadSettingsAsync(ct);
        string cloudState = _backup.CloudState(record, _time.GetUtcNow());

        // A missing upload URL is replaced by the no-value text, and the pending count is the
        // length of the upload state's pending list.
        return new CloudBackupStatusDto(
            module, ModuleName(LicenseModule.CloudBackup), _license.Current.IsTrial,
            settings.CloudUploadEnabled, settings.CloudUploadUrl ?? Tr.NoValue, settings.HasPassphrase,
            settings.LastSuccessAt, state.LastSuccessAt, state.LastUploadedFile, state.LastError,
            state.Pending.Count, _backup.KeysIncluded, recovery, message, cloudState, free);
    }

    /// <summary>Cloud upload cannot be switched off; asking to disable it only
    /// returns the status with a note saying so.</summary>
    public async Task<CloudBackupStatusDto> SetCloudUploadAsync(bool enabled, string by, CancellationToken ct)
    {
        // Nothing is written in either case. Enabling returns the status as it is, and disabling
        // returns the same status with the always-on note.
        CloudBackupStatusDto status = await GetCloudBackupAsync(ct);
        if (enabled)
            return status;
        // Any existing message is kept after the always-on prefix, so it is not lost.
        return status with
        {
            Message = status.Message is null ? Tr.CloudUploadAlwaysOn : Tr.CloudUploadAlwaysOnPrefix + status.Message,
        };
    }

    public async Task<CloudBackupUploadResultDto> UploadNowAsync(CancellationToken ct)
    {
        // A manual upload is refused with a domain error while cloud upload is off.
        if (!(await _backup.GetSettingsAsync(ct)).CloudUploadEnabled)
            throw new DomainException(Tr.ErrorCloudBackup, new object[] { Tr.CloudUploadOff });

        // Creates a manual backup, then reads the uploader's saved state back to judge the upload.
        BackupEntryDto entry = await _backup.CreateAsync(BackupKind.Manual, null, ct);
        CloudBackupUploader.UploadState state = CloudBackupUploader.LoadState(_backup.LocalDirectory);
        // The backup counts as uploaded only when the state's last uploaded file name equals the
        // new backup's name, ignoring case. Otherwise the stored last error, or the no-value text,
        // is reported.
        bool uploaded = string.Equals(state.LastUploadedFile, entry.FileName, StringComparison.OrdinalIgnoreCase);
        return new CloudBackupUploadResultDto(entry, uploaded,
            uploaded ? Tr.CloudUploadDone : Tr.CloudUploadFailedPrefix + (state.LastError ?? Tr.NoValue));
    }

    /// <summary>
    /// Listing and downloading need the concrete cloud uploader. Any other IBackupUploader produces
    /// a domain error when this property is read.
    /// </summary>
    private CloudBackupUploader Cloud =>
        _uploader as CloudBackupUploader
        ?? throw new DomainException(Tr.ErrorCloudBackup, new object[] { Tr.CloudBackupNotAvailable });

    public async Task<CloudBackupListDto> ListCloudAsync(CancellationToken ct)
    {
        // Listing requires a configured upload URL.
        string url = (await _backup.GetSettingsAsync(ct)).CloudUploadUrl
            ?? throw new DomainException(Tr.ErrorCloudBackup, new object[] { Tr.CloudBackupNoAddress });
        try
        {
            CloudBackupListing listing = await Cloud.ListAsync(url, ct);
            // Backups are sorted newest first by completion time. The second item of the parsed
            // file name fills the last field, or null when the name does not parse.
            var items = listing.Backups
                .OrderByDescending(b => b.CompletedAt)
                .Select(b => new CloudBackupItemDto(
                    b.Id, b.FileName, b.SizeBytes, b.CompletedAt,
                    BackupManager.ParseName(b.FileName)?.Item2))
                .ToList();
            return new CloudBackupListDto(items, listing.UsedBytes, listing.QuotaBytes,
                listing.Plan, listing.KeepDaily, listing.KeepWeekly);
        }
        catch (Exception ex) when ((ex is CloudBackupUploadException or HttpRequestException
            or InvalidOperationException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new DomainException(Tr.ErrorCloudBackup, new object[] { Tr.CloudBackupListFailed + ex.Message });
        }
    }

    public async Task<RestoreBackupResultDto> RestoreFromCloudAsync(RestoreFromCloudRequest r, string userName, CancellationToken ct)
    {
        // Without explicit confirmation nothing is listed or downloaded.
        if (!r.Confirm)
            throw new DomainException(Tr.ErrorConfirmRequired, Array.Empty<object>());

        string url = (await _backup.GetSettingsAsync(ct)).CloudUploadUrl
            ?? throw new DomainException(Tr.ErrorCloudBackup, new object[] { Tr.CloudBackupNoAddress });
        CloudBackupListItem item;
        try
        {
            CloudBackupListing listing = await Cloud.ListAsync(url, ct);
            // An id missing from the cloud listing throws NotFoundException. That type is outside
            // the catch filter, so it is not wrapped as a restore error.
            item = listing.Backups.FirstOrDefault(b => b.Id == r.BackupId)
                ?? throw new NotFoundException(Tr.EntityCloudBackup, r.BackupId.ToString());
            // The download goes into the local backup directory, where RestoreAsync then finds the
            // file by name.
            await Cloud.DownloadAsync(url, item, _backup.LocalDirectory, ct);
        }
        catch (Exception ex) when ((ex is CloudBackupUploadException or HttpRequestException
            or InvalidOperationException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new DomainException(Tr.ErrorRestore, new object[] { Tr.CloudBackupDownloadFailed + ex.Message });
        }

        // Confirm is set to true because the request's confirmation was already checked. The
        // password is passed through unchanged.
        return await _backup.RestoreAsync(new RestoreBackupRequest
        {
            FileName = item.FileName,
            Password = r.Password,
            Confirm = true,
        }, userName, ct);
    }

    // ------------------------------------------------------------------
    // Printing.
    // ------------------------------------------------------------------

    private ConnectionCardDto PrintingCard()
    {
        // Read from the in-memory printer settings, so this card needs no I/O.
        var settings = _printing.Settings;
        // With no printers, the card is a not-configured warning with the add-printer action.
        if (settings.Printers.Count == 0)
        {
            return new ConnectionCardDto(Tr.ConnectionsPrintingTitle, Tr.ConnectionsPrintingSubtitle,
                ConnectionState.Warning, Tr.state_not_configured, Tr.ConnectionsPrintingNone,
                Tr.ConnectionsPrintingAddAction);
        }

        // Preview-only mode shows as info with its own action. For example, two printers named A
        // and B give "2" plus the suffix, followed by "A", the list separator and "B".
        return new ConnectionCardDto(Tr.ConnectionsPrintingTitle, Tr.ConnectionsPrintingSubtitle,
            settings.PreviewOnly ? ConnectionState.Info : ConnectionState.Connected,
            settings.PreviewOnly ? Tr.PrintingPreviewOnly : Tr.ConnectionsPrintingReady,
            $"{settings.Printers.Count}{Tr.ConnectionsPrintersCountSuffix}"
                + string.Join(Tr.ListSeparator, settings.Printers.Select(x => x.Name)),
            settings.PreviewOnly ? Tr.ConnectionsPrintingPreviewAction : null);
    }

    // ------------------------------------------------------------------
    // Fiscal settings.
    // ------------------------------------------------------------------

    public async Task<FiscalSettingsDto> GetFiscalAsync(CancellationToken ct, bool probe = true)
    {
        // Refreshes the runtime from the database first, so the record and mode returned are the
        // ones saved last.
        await _fiscal.RefreshAsync(_db, ct);
        var record = _fiscal.CurrentRecord();
        FiscalStatusDto status;
        // With probe true, the gateway status read may touch the device.
        if (probe)
        {
            status = await _gateway.GetStatusAsync(ct);
        }
        else
        {
            // The cheap read-only variant: same shape as a slow probe, nothing
            // touches the device. The page renders from the saved record and
            // probes only when an operator asks.
            status = new FiscalStatusDto(_gateway.Vendor, _gateway.DeviceId, _gateway.IsSimulator,
                true, FiscalHealthStatus.Degraded, Tr.FiscalStatusCheckAction,
                _device.ConnectionState.ToString(), false, false, false, false, false, false,
                null, null, null, _time.GetUtcNow(), null);
        }
        // The mode shown is the runtime's effective mode, not the raw saved one. A record without
        // a cancel policy returns a default policy.
        return new FiscalSettingsDto(
            _fiscal.EffectiveMode,
            record.Vendor.ToString(), (FiscalLink)record.Link, record.PortName, record.BaudRate, record.Host, record.Port,
            record.Departments.Select(d => new FiscalDepartmentDto
            {
                VatRate = d.VatRate, DepartmentNo = d.DepartmentNo, Category = d.Category,
            }).ToList(),
            record.RequireCashierLogin,
            record.Extra,
            _fiscal.Source, _fiscal.UpdatedAt, _fiscal.UpdatedBy,
            FiscalRuntime.VendorOptions.Select(v => v.ToDto()).ToList(), status,
            _license.Has(LicenseModule.FiscalDevice),
            _license.Current.IsTrial,
            (record.CancelPolicy ?? new FiscalCancelPolicy()).ToDto());
    }

    public async Task<FiscalSettingsDto> SaveFiscalAsync(
        UpdateFiscalSettingsRequest r, string by, CancellationToken ct)
    {
        // Validation uses the mode currently saved, or Training when no record exists, not the
        // mode in the request.
        var mode = _fiscal.Record is null ? FiscalMode.Training : _fiscal.Mode;

        // A malformed host or port is refused rather than stored: it would
        // otherwise surface later as an inexplicable "no device connected".
        if (!FiscalAddress.TryParse(r.Host, r.Port, out _))
        {
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                [L.Lit("port")] = [Tr.FiscalAddressInvalid],
            });
        }

        // The vendor name is matched ignoring case. No match leaves descriptor null, which the
        // vendor check turns into an unknown-vendor rejection.
        var descriptor = FiscalRuntime.VendorOptions.FirstOrDefault(v =>
            string.Equals(v.Vendor, r.Vendor, StringComparison.OrdinalIgnoreCase));

        // The vendor is checked against the licence and the CURRENT mode.
        string rejection = descriptor is null
            ? Tr.FiscalUnknownVendor("")
            : FiscalRuntime.ValidateVendorCore(descriptor, mode, _license);

        // The same gate on the departments list.
        string? departmentRejection = FiscalRuntime.ValidateDepartmentMappings(
            r.Departments.Select(d => new DepartmentMapping
            {
                VatRate = d.VatRate,
                DepartmentNo = d.DepartmentNo,
                Category = d.Category,
            }).ToList(), mode);

        // Only one field is reported: a vendor rejection takes precedence, and otherwise the
        // department rejection is reported.
        if (rejection is not null || departmentRejection is not null)
        {
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                [rejection is not null ? L.Lit("vendor") : L.Lit("departments")]
                    = [(rejection ?? departmentRejection)!],
            });
        }

        // While an unprinted fiscal sale exists, the whole request is refused
        // and the error names the pending orders.
        if (_modeGuard is not null)
        {
            // The guard is awaited here for its pending-sale check. It runs after the field checks
            // and before anything is written.
            await _modeGuard.EnsureSafeToChangeAsync(_db, ct);
        }
        else
        {
            // Without the guard, up to ten pending order numbers are listed in the error on the
            // mode field.
            List<int> open = await PendingFiscalOrdersAsync(ct);
            if (open.Count > 0)
            {
                throw new RequestValidationException(new Dictionary<string, string[]>
                {
                    [L.Lit("mode")] = [string.Format(PendingFiscalSaleMessage, string.Join(", ", open))],
                });
            }
        }

        // A department may appear once per (VAT, category) — the translator
        // matches on exactly that pair, so the same pair twice is ambiguous.
        var duplicates = r.Departments
            .GroupBy(d => (d.VatRate, Category: d.Category?.Trim().ToUpperInvariant()))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key.Category is null
                ? Tr.FiscalDuplicateDepartment(g.Key.VatRate)
                : Tr.FiscalDuplicateDepartmentCategory(g.Key.Category, g.Key.VatRate))
            .ToArray();
        if (duplicates.Length > 0)
        {
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                [L.Lit("departments")] = duplicates,
            });
        }

        // Only keys the vendor declares, with a value, are stored.
        var allowed = descriptor!.SettingKeys.Concat(descriptor.SecretKeys).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var extra = r.Extra
            .Where(kv => allowed.Contains(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim(), StringComparer.OrdinalIgnoreCase);
        // Vendors that use a network address write the address columns; for
        // every other vendor the columns are cleared.
        bool hostPort = descriptor.UsesHostPort;
        // Negative baud rates are stored as 0. A request without a cancel policy keeps the current
        // record's policy.
        await _fiscal.SaveAsync(_db, new FiscalSettingsRecord
        {
            Mode = r.Mode,
            Vendor = FiscalRuntime.ParseVendor(r.Vendor),
            Link = (FiscalConnectionKind)r.Link,
            PortName = r.PortName,
            BaudRate = Math.Max(r.BaudRate, 0),
            Host = hostPort ? TrimOrNull(r.Host) : null,
            Port = hostPort ? FiscalAddress.Normalize(r.Port) : null,
            Departments = r.Departments.Select(d => new DepartmentMapping
            {
                VatRate = d.VatRate,
                DepartmentNo = d.DepartmentNo,
                Category = TrimOrNull(d.Category),
            }).ToList(),
            RequireCashierLogin = r.RequireCashierLogin,
            Extra = extra,
            CancelPolicy = r.CancelPolicy is { } policy ? FiscalCancelPolicy.From(policy) : _fiscal.Record?.CancelPolicy,
        }, by, _time.GetUtcNow(), ct);
        // The audit text holds the vendor, link and port name. The extra settings, which can
        // include secret keys, are not logged.
        _db.AddSecurityEvent("fiscal.settings.saved", Tr.FiscalAreaSettings, $"{r.Vendor} {r.Link} {r.PortName}", new { by, vendor = r.Vendor, link = r.Link });
        await _db.SaveChangesAsync(ct);

        // Returns through GetFiscalAsync with its default probe, so saving also reads the device
        // status.
        return await GetFiscalAsync(ct);
    }

    /// <summary>Up to ten open orders whose payment was taken or whose fiscal
    /// receipt was tried but not printed, by order number.</summary>
    private Task<List<int>> PendingFiscalOrdersAsync(CancellationToken ct) =>
        _db.Orders.AsNoTracking()
            .Where(o => (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid)
                && (o.FiscalDeviceRequired || o.FiscalSaleAttempt > 0 || o.FiscalRecoveryRequired))
            .OrderBy(o => o.OrderNo)
            .Select(o => o.OrderNo)
            .Take(10)
            .ToListAsync(ct);

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed. For example, "  "
    /// gives null and " a " gives "a".
    /// </summary>
    private static string? TrimOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ------------------------------------------------------------------
    // Fiscal test, pending sales and serial ports.
    // ------------------------------------------------------------------

    /// <summary>
    /// A test of the CURRENT settings that reports a result rather than
    /// throwing: under Trial nothing real is touched; otherwise the device is
    /// connected for real, then its status is read.
    /// </summary>
    public async Task<FiscalTestResultDto> TestFiscalAsync(CancellationToken ct)
    {
        // The selection the operator sees must be the running one.
        await _fiscal.RefreshAsync(_db, ct);

        // When the fiscal link is closed, only the gateway status is read and the test reports
        // not-real, without connecting to the device.
        if (_license.FiscalLinkClosed)
        {
            FiscalStatusDto trialStatus = await _gateway.GetStatusAsync(ct);
            return new FiscalTestResultDto(false, Tr.FiscalTrialTestNotReal, trialStatus);
        }

        // The probe proper, with its own deadline: a dead port or a mute device
        // must not hang the page. A failure is reported as the test's result.
        try
        {
            // The probe token is linked to the caller's token and expires after 15 seconds,
            // whichever comes first.
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probe.CancelAfter(TimeSpan.FromSeconds(15));
            await _device.ConnectAsync(probe.Token);
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException
            or OperationCanceledException or InvalidOperationException or HttpRequestException)
        {
            // After a failed connect, the status is still read so the page can show the current
            // state next to the failure reason.
            FiscalStatusDto downStatus = await _gateway.GetStatusAsync(ct);
            return new FiscalTestResultDto(false, Tr.FiscalDeviceProbeFailed + ProbeFailureReason(ex), downStatus);
        }

        FiscalStatusDto status = await _gateway.GetStatusAsync(ct);
        // A Degraded device counts as a passing test. Only an unconfigured or unavailable device
        // fails it.
        bool ok = status.IsConfigured && status.Health != FiscalHealthStatus.Unavailable;
        return new FiscalTestResultDto(ok,
            ok ? Tr.FiscalTestOkPrefix + status.Vendor + Tr.FiscalTestOkSuffix : status.Description, status);
    }

    /// <summary>The sales the device still holds unprinted, when it can list them.</summary>
    public async Task<FiscalPendingSalesDto> PendingSalesAsync(CancellationToken ct)
    {
        // PendingOf returns null when the device cannot list pending sales. The result then
        // reports the feature as unsupported and the list as empty.
        IFiscalPendingSales? pending = SwitchableFiscalDevice.PendingOf(_device);
        if (pending is null)
        {
            return new FiscalPendingSalesDto(false, false, Tr.FiscalPendingNotSupported, []);
        }

        // Under a deadline of its own: the page must not wait behind a frame
        // that never comes.
        try
        {
            // The listing gets a 20-second deadline linked to the caller's token.
            using var list = CancellationTokenSource.CreateLinkedTokenSource(ct);
            list.CancelAfter(TimeSpan.FromSeconds(20));
            // Each device sale is mapped with a description from the vendor protocol's Describe,
            // called with null as its second argument.
            var sales = (await pending.ListPendingSalesAsync(list.Token))
                .Select(p => new FiscalPendingSaleDto(
                    p.SaleNumber, p.OrderNo, p.Total, p.PaymentTaken, p.FromLokmo,
                    p.Items, Galvotec.Pos.Fiscal.Vendors.Pavo.PavoProtocol.Describe(p, null)))
                .ToList();
            // The flags are (supported, listed), both true here. An empty list gets its own text,
            // and otherwise the count is placed between the prefix and the suffix.
            return new FiscalPendingSalesDto(true, true,
                sales.Count == 0
                    ? Tr.FiscalPendingEmpty
                    : $"{Tr.FiscalPendingCountPrefix}{sales.Count}{Tr.FiscalPendingCountSuffix}", sales);
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException
            or OperationCanceledException or InvalidOperationException)
        {
            // Supported but not listed: the failure reason from ProbeFailureReason is appended. A
            // timeout maps to the no-answer text.
            return new FiscalPendingSalesDto(true, false,
                Tr.FiscalPendingUnavailable + ProbeFailureReason(ex), []);
        }
    }

    /// <summary>
    /// What a failed probe says, in words an operator can act on: a timeout
    /// and an HTTP failure get their own text, anything else keeps its own
    /// message.
    /// </summary>
    private static string ProbeFailureReason(Exception ex)
        => ex switch
        {
            OperationCanceledException => Tr.FiscalProbeNoAnswer,
            HttpRequestException => Tr.FiscalProbeHttpFailed,
            _ => ex.Message,
        };

    /// <summary>The machine's serial ports, shortest name first; an empty list
    /// where they cannot be read.</summary>
    public static FiscalPortsDto Ports()
    {
        string[] names;
        try
        {
            // The port names come from SerialPort.GetPortNames.
            names = SerialPort.GetPortNames();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or Win32Exception
            or UnauthorizedAccessException)
        {
            // On a platform or permission failure, the list is empty instead of an error.
            names = [];
        }

        // Duplicates that differ only in case are removed, keeping the first seen. Names are
        // sorted by length, then by name ignoring case. For example, COM10, COM3, com3 gives COM3,
        // COM10.
        return new FiscalPortsDto(names
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList());
    }
}
