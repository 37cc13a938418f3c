/*
 * Wraps the POS back-end HTTP API for cash registers and owner draws, the connection settings
 * panel, cloud backup and recovery, counter loyalty top-ups, cup labels and the customer display.
 * Each public method builds a route, an optional body and an optional approval PIN, then passes
 * them to the shared TryGetAsync, TryPostAsync, TryPutAsync or TrySendAsync helpers, so transport,
 * timeout and result handling live in those helpers. Cash operations and cup-label calls are
 * wrapped in WithFeatureAsync with a feature key. Connections, backup, recovery, loyalty top-up
 * and customer display calls go to the helpers directly. Methods that take an approvalPin pass it
 * on without reading it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient
{
    // ---------- Kasa Yönetimi: kasa sahibi çekmesi ----------
    public Task<CashSessionDto?> AddOwnerDrawAsync(Guid sessionId, OwnerDrawRequest request, string approvalPin, CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CashOps,
            () => TryPostAsync<CashSessionDto>(ClientRoutes.CashOpsOwnerDraw(sessionId), request, ct, approvalPin: approvalPin));
    /// <summary>
    /// The explicit object type argument lets the feature wrapper and TryPostAsync run with a null
    /// body and an untyped result. The resulting Task&lt;object?&gt; is returned as a plain Task,
    /// so callers only observe completion.
    /// </summary>
    public Task ReverseOwnerDrawAsync(Guid movementId, string approvalPin, CancellationToken ct = default)
        => WithFeatureAsync<object>(FeatureKeys.CashOps,
            () => TryPostAsync<object>(ClientRoutes.CashOpsReverse(movementId), null, ct, approvalPin: approvalPin));
    /// <summary>
    /// Builds the report query string by hand: from and to are always sent, and each optional
    /// filter is appended only when it has a value.
    /// </summary>
    public Task<OwnerDrawReportDto?> GetOwnerDrawReportAsync(DateOnly from, DateOnly to, Guid? registerId, Guid? accountId, CancellationToken ct = default)
    {
        var path = $"{ClientRoutes.CashOpsOwnerReport}?from={Iso(from)}&to={Iso(to)}";
        // The Guid is interpolated in its default hyphenated form (8-4-4-4-12 hex digits). With a
        // register id and no account id, the path ends in ?from=…&to=…&registerId=<guid> and has
        // no accountId key.
        if (registerId.HasValue) path += $"&registerId={registerId.Value}";
        if (accountId.HasValue) path += $"&accountId={accountId.Value}";
        // The path is fully built before the lambda is created, so the feature wrapper receives a
        // fixed route.
        return WithFeatureAsync(FeatureKeys.CashOps, () => TryGetAsync<OwnerDrawReportDto>(path, ct));
    }

    // ---------- Kasa Yönetimi: kasa & hesap tanımları ----------
    public Task<IReadOnlyList<CashRegisterDto>?> GetCashRegistersAsync(CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CashOps,
            () => TryGetAsync<IReadOnlyList<CashRegisterDto>>(ClientRoutes.CashOpsRegisters, ct));
    /// <summary>
    /// A null id means create, sent as a POST to the register collection route. Any id means
    /// update, sent as a PUT to that register's own route. Both branches expect a register list
    /// back rather than a single register.
    /// </summary>
    public Task<IReadOnlyList<CashRegisterDto>?> SaveCashRegisterAsync(Guid? id, CashRegisterRequest request, CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CashOps,
            () => id is null ? TryPostAsync<IReadOnlyList<CashRegisterDto>>(ClientRoutes.CashOpsRegisters, request, ct)
                             : TryPutAsync<IReadOnlyList<CashRegisterDto>>(ClientRoutes.CashOpsRegister(id.Value), request, ct, null));
    public Task<IReadOnlyList<OwnerAccountDto>?> GetOwnerAccountsAsync(CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CashOps,
            () => TryGetAsync<IReadOnlyList<OwnerAccountDto>>(ClientRoutes.CashOpsOwnerAccounts, ct));
    /// <summary>
    /// Uses the same create-or-update split as SaveCashRegisterAsync: a null id posts to the
    /// owner-account collection, otherwise it PUTs to the route built from the id.
    /// </summary>
    public Task<IReadOnlyList<OwnerAccountDto>?> SaveOwnerAccountAsync(Guid? id, OwnerAccountRequest request, CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CashOps,
            () => id is null ? TryPostAsync<IReadOnlyList<OwnerAccountDto>>(ClientRoutes.CashOpsOwnerAccounts, request, ct)
                             : TryPutAsync<IReadOnlyList<OwnerAccountDto>>(ClientRoutes.CashOpsOwnerAccount(id.Value), request, ct, null));

    // ---------- Bağlantı Ayarları paneli ----------
    public Task<ConnectionsOverviewDto?> GetConnectionsAsync(CancellationToken ct = default)
        => TrySendAsync<ConnectionsOverviewDto>(HttpMethod.Get, Contracts.Connections.ConnectionsRoutes.Root, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Connection panel calls skip the feature wrapper and call TrySendAsync directly. This lets
    /// each one pass ConnectionSettingsTimeout and, for saves, the approval PIN.
    /// </summary>
    public Task<FiscalSettingsDto?> GetFiscalSettingsAsync(CancellationToken ct = default)
        => TrySendAsync<FiscalSettingsDto>(HttpMethod.Get, Contracts.Connections.ConnectionsRoutes.Fiscal, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<FiscalSettingsDto?> GetFiscalSettingsQuickAsync(CancellationToken ct = default)
        => TrySendAsync<FiscalSettingsDto>(HttpMethod.Get, Contracts.Connections.ConnectionsRoutes.Fiscal, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// The PIN may be null here; it goes to TrySendAsync unchanged, alongside the PUT body.
    /// </summary>
    public Task<FiscalSettingsDto?> SaveFiscalSettingsAsync(UpdateFiscalSettingsRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<FiscalSettingsDto>(HttpMethod.Put, Contracts.Connections.ConnectionsRoutes.Fiscal, request, approvalPin, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Test endpoints pass an empty anonymous object rather than null, so the POST always carries a
    /// body object.
    /// </summary>
    public Task<FiscalTestResultDto?> TestFiscalAsync(CancellationToken ct = default)
        => TrySendAsync<FiscalTestResultDto>(HttpMethod.Post, Contracts.Connections.ConnectionsRoutes.FiscalTest, new { }, null, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Device discovery gets a fixed 60-second timeout. The method is async so the awaited List can
    /// be returned as IReadOnlyList, because a Task&lt;List&lt;T&gt;&gt; cannot be returned
    /// directly as Task&lt;IReadOnlyList&lt;T&gt;&gt;.
    /// </summary>
    public async Task<IReadOnlyList<FiscalDiscoveredDeviceDto>?> DiscoverFiscalAsync(CancellationToken ct = default)
        => await TrySendAsync<List<FiscalDiscoveredDeviceDto>>(HttpMethod.Post, Contracts.Connections.ConnectionsRoutes.FiscalDiscover, new { },
            null, true, TimeSpan.FromSeconds(60), null, ct, null);
    /// <summary>
    /// Unlike the other fiscal calls, this one goes through TryGetAsync and passes no
    /// ConnectionSettingsTimeout.
    /// </summary>
    public Task<FiscalPortsDto?> GetFiscalPortsAsync(CancellationToken ct = default)
        => TryGetAsync<FiscalPortsDto>(Contracts.Connections.ConnectionsRoutes.FiscalPorts, ct);
    public Task<FiscalPendingSalesDto?> GetFiscalPendingSalesAsync(CancellationToken ct = default)
        => TrySendAsync<FiscalPendingSalesDto>(HttpMethod.Get, Contracts.Connections.ConnectionsRoutes.FiscalPendingSales, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<DeliveryConnectionDto?> GetDeliveryConnectionAsync(CancellationToken ct = default)
        => TrySendAsync<DeliveryConnectionDto>(HttpMethod.Get, Contracts.Connections.ConnectionsRoutes.Delivery, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<DeliveryConnectionDto?> SaveDeliveryConnectionAsync(UpdateDeliveryConnectionRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<DeliveryConnectionDto>(HttpMethod.Put, Contracts.Connections.ConnectionsRoutes.Delivery, request, approvalPin, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// The channel value selects the route through ConnectionsRoutes.DeliveryChannel. The response
    /// is typed as the delivery connection DTO, not a per-channel result.
    /// </summary>
    public Task<DeliveryConnectionDto?> SaveDeliveryChannelAsync(global::Galvotec.Pos.Contracts.Delivery.DeliveryChannel channel, SaveDeliveryChannelRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<DeliveryConnectionDto>(HttpMethod.Put, Contracts.Connections.ConnectionsRoutes.DeliveryChannel(channel), request, approvalPin, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<DeliveryTestResultDto?> TestDeliveryConnectionAsync(CancellationToken ct = default)
        => TrySendAsync<DeliveryTestResultDto>(HttpMethod.Post, Contracts.Connections.ConnectionsRoutes.DeliveryTest, new { }, null, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<LoyaltyConnectionDto?> GetLoyaltyConnectionAsync(CancellationToken ct = default)
        => TrySendAsync<LoyaltyConnectionDto>(HttpMethod.Get, Contracts.Connections.ConnectionsRoutes.Loyalty, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<LoyaltyConnectionDto?> SaveLoyaltyConnectionAsync(UpdateLoyaltyConnectionRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<LoyaltyConnectionDto>(HttpMethod.Put, Contracts.Connections.ConnectionsRoutes.Loyalty, request, approvalPin, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Loyalty test follows the same pattern as the fiscal and delivery tests: an empty body, no
    /// PIN, and ConnectionSettingsTimeout.
    /// </summary>
    public Task<LoyaltyTestResultDto?> TestLoyaltyConnectionAsync(CancellationToken ct = default)
        => TrySendAsync<LoyaltyTestResultDto>(HttpMethod.Post, Contracts.Connections.ConnectionsRoutes.LoyaltyTest, new { }, null, true, ConnectionSettingsTimeout, null, ct, null);

    // ---------- Bulut yedeği ----------
    public Task<CloudBackupStatusDto?> GetCloudBackupAsync(CancellationToken ct = default)
        => TryGetAsync<CloudBackupStatusDto>(ClientRoutes.BackupGet, ct);
    /// <summary>
    /// Writes settings with a PUT to the same BackupGet route that GetCloudBackupAsync reads, with
    /// no PIN and no explicit timeout.
    /// </summary>
    public Task<CloudBackupStatusDto?> SetCloudBackupAsync(UpdateCloudBackupRequest request, CancellationToken ct = default)
        => TryPutAsync<CloudBackupStatusDto>(ClientRoutes.BackupGet, request, ct, null);

    /// <summary>
    /// Manual upload and restore use SettingsTimeout, while listing backups uses
    /// ConnectionSettingsTimeout.
    /// </summary>
    public Task<CloudBackupUploadResultDto?> UploadBackupNowAsync(CancellationToken ct = default)
        => TrySendAsync<CloudBackupUploadResultDto>(HttpMethod.Post, ClientRoutes.BackupUploadNow, new { }, null, true, SettingsTimeout, null, ct, null);
    public Task<CloudBackupListDto?> ListCloudBackupsAsync(CancellationToken ct = default)
        => TrySendAsync<CloudBackupListDto>(HttpMethod.Get, ClientRoutes.BackupList, null, null, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Restore is the only backup call that takes an approval PIN.
    /// </summary>
    public Task<RestoreBackupResultDto?> RestoreFromCloudAsync(RestoreFromCloudRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<RestoreBackupResultDto>(HttpMethod.Post, ClientRoutes.BackupRestoreFromCloud, request, approvalPin, true, SettingsTimeout, null, ct, null);

    // ---------- Kurtarma ----------
    public Task<RecoveryEmailStartResultDto?> StartRecoveryEmailAsync(RecoveryEmailStartDto request, CancellationToken ct = default)
        => TrySendAsync<RecoveryEmailStartResultDto>(HttpMethod.Post, ClientRoutes.BackupRecoveryEmailStart, request, null, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Both recovery email calls post their request without a PIN, under ConnectionSettingsTimeout.
    /// </summary>
    public Task<RecoveryStatusDto?> VerifyRecoveryEmailAsync(RecoveryEmailVerifyDto request, CancellationToken ct = default)
        => TrySendAsync<RecoveryStatusDto>(HttpMethod.Post, ClientRoutes.BackupRecoveryEmailVerify, request, null, true, ConnectionSettingsTimeout, null, ct, null);
    public Task<RecoveryKitEmailResultDto?> EmailRecoveryKitAsync(RecoveryKitRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<RecoveryKitEmailResultDto>(HttpMethod.Post, ClientRoutes.BackupRecoveryKitEmail, request, approvalPin, true, ConnectionSettingsTimeout, null, ct, null);
    /// <summary>
    /// Passes null for the timeout, unlike the other recovery calls, which pass
    /// ConnectionSettingsTimeout.
    /// </summary>
    public Task<RecoveryKitDocumentDto?> RevealRecoveryKitAsync(RecoveryKitRequest request, string? approvalPin, CancellationToken ct = default)
        => TrySendAsync<RecoveryKitDocumentDto>(HttpMethod.Post, ClientRoutes.BackupRecoveryKitReveal, request, approvalPin, true, null, null, ct, null);

    // ---------- Kasadan sadakat bakiyesi yükleme ----------
    private static string TopUpRoute(Guid id, string? suffix = null)
        => string.Format(CultureInfo.InvariantCulture, LoyaltyCounterTopUpRoutes.ById, id)
        + (suffix is null ? string.Empty : "/" + suffix);

    /// <summary>
    /// Top-up settings and reconciliation reads use LoyaltyTimeout, while creating and voiding a
    /// top-up use ReportTimeout.
    /// </summary>
    public Task<LoyaltyCounterTopUpSettingsDto?> GetLoyaltyCounterTopUpSettingsAsync(CancellationToken ct = default)
        => TrySendAsync<LoyaltyCounterTopUpSettingsDto>(HttpMethod.Get, LoyaltyCounterTopUpRoutes.Settings, null, null, true, LoyaltyTimeout, null, ct, null);

    public Task<LoyaltyCounterTopUpDto?> CreateLoyaltyCounterTopUpAsync(LoyaltyCounterTopUpRequest request, string? approvalPin, CancellationToken ct = default)
        => TryPostAsync<LoyaltyCounterTopUpDto>(LoyaltyCounterTopUpRoutes.Root, request, ct, approvalPin: approvalPin, timeout: ReportTimeout);

    /// <summary>
    /// async/await again converts the List to IReadOnlyList, and ConfigureAwait(false) avoids
    /// resuming on the captured context. The date query string comes from Build applied to Iso of
    /// the nullable date.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyCounterTopUpDto>?> ListLoyaltyCounterTopUpsAsync(DateOnly? date, CancellationToken ct = default)
        => await TryGetAsync<List<LoyaltyCounterTopUpDto>>(LoyaltyCounterTopUpRoutes.Root + Build(("date", Iso(date))), ct).ConfigureAwait(false);

    /// <summary>
    /// TopUpRoute formats the id into LoyaltyCounterTopUpRoutes.ById with invariant culture, then
    /// appends "/" plus the Void segment. A null suffix would add nothing.
    /// </summary>
    public Task<LoyaltyCounterTopUpDto?> VoidLoyaltyCounterTopUpAsync(Guid id, LoyaltyCounterTopUpVoidRequest request, string? approvalPin, CancellationToken ct = default)
        => TryPostAsync<LoyaltyCounterTopUpDto>(TopUpRoute(id, LoyaltyCounterTopUpRoutes.Void), request, ct, approvalPin: approvalPin, timeout: ReportTimeout);

    /// <summary>
    /// Reprint sends no body and no PIN, with a fixed 30-second timeout.
    /// </summary>
    public Task<LoyaltyCounterTopUpDto?> ReprintLoyaltyCounterTopUpAsync(Guid id, CancellationToken ct = default)
        => TryPostAsync<LoyaltyCounterTopUpDto>(TopUpRoute(id, LoyaltyCounterTopUpRoutes.Reprint), null, ct, timeout: TimeSpan.FromSeconds(30));

    /// <summary>
    /// Abandon takes a PIN but passes no timeout argument, leaving the timeout to TryPostAsync's
    /// default parameter.
    /// </summary>
    public Task<LoyaltyCounterTopUpDto?> AbandonLoyaltyCounterTopUpAsync(Guid id, AbandonCounterTopUpRequest request, string? approvalPin, CancellationToken ct = default)
        => TryPostAsync<LoyaltyCounterTopUpDto>(TopUpRoute(id, LoyaltyCounterTopUpRoutes.Abandon), request, ct, approvalPin: approvalPin);

    /// <summary>
    /// Reconciliation builds its date query the same way as the list call.
    /// </summary>
    public Task<LoyaltyCounterTopUpReconciliationDto?> GetLoyaltyCounterTopUpReconciliationAsync(DateOnly? date, CancellationToken ct = default)
        => TrySendAsync<LoyaltyCounterTopUpReconciliationDto>(HttpMethod.Get,
            LoyaltyCounterTopUpRoutes.Reconciliation + Build(("date", Iso(date))), null, null, true, LoyaltyTimeout, null, ct, null);

    // ---------- Bardak / müşteri etiketi ----------
    public Task<CupLabelSettingsDto?> GetCupLabelSettingsAsync(CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CupLabels,
            () => TryGetAsync<CupLabelSettingsDto>(ClientRoutes.CupLabelSettings, ct));

    /// <summary>
    /// Saving PUTs the same DTO type the getter returns, so settings are read and written in one
    /// shape.
    /// </summary>
    public Task<CupLabelSettingsDto?> SaveCupLabelSettingsAsync(CupLabelSettingsDto settings, CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CupLabels,
            () => TryPutAsync<CupLabelSettingsDto>(ClientRoutes.CupLabelSettings, settings, ct, null));

    public Task<PrintJobDto?> TestCupLabelAsync(CupLabelTestRequest request, CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CupLabels,
            () => TryPostAsync<PrintJobDto>(ClientRoutes.CupLabelTest, request, ct));

    /// <summary>
    /// This is the only cup-label call that gives WithFeatureAsync a third argument,
    /// CupLabelRuntimeDto.Disabled. How that value is used is decided inside WithFeatureAsync.
    /// </summary>
    public Task<CupLabelRuntimeDto?> GetCupLabelRuntimeAsync(CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CupLabels,
            () => TryGetAsync<CupLabelRuntimeDto>(ClientRoutes.CupLabelRuntime, ct), CupLabelRuntimeDto.Disabled);


    /// <summary>
    /// The order id is formatted into CupLabelReprintAsset with invariant culture. The line id
    /// travels in the request body, and a null lineId is sent as a null LineId.
    /// </summary>
    public Task<CupLabelReprintResult?> ReprintCupLabelsAsync(Guid orderId, Guid? lineId, string? approvalPin, CancellationToken ct = default)
        => WithFeatureAsync(FeatureKeys.CupLabels,
            () => TryPostAsync<CupLabelReprintResult>(string.Format(System.Globalization.CultureInfo.InvariantCulture, ClientRoutes.CupLabelReprintAsset, orderId),
                new CupLabelReprintRequest { LineId = lineId }, ct, approvalPin: approvalPin));

    // ---------- Müşteri ekranı ----------
    public Task<CustomerDisplayConfigDto?> GetCustomerDisplayAsync(CancellationToken ct = default)
        => TryGetAsync<CustomerDisplayConfigDto>(ClientRoutes.CustomerDisplay, ct);
    /// <summary>
    /// Saving the customer display config uses a PUT to the same route the getter reads, with no
    /// feature key and no PIN.
    /// </summary>
    public Task<CustomerDisplayConfigDto?> SaveCustomerDisplayAsync(CustomerDisplayConfigRequest request, CancellationToken ct = default)
        => TryPutAsync<CustomerDisplayConfigDto>(ClientRoutes.CustomerDisplay, request, ct, null);
}
