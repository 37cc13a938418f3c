using System.Net;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The desktop's own ConnectionState (Services) would hide the contract's from this namespace.
using ConnectionState = Galvotec.Pos.Contracts.Connections.ConnectionState;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ============================================================
    // Bağlantı paneli teslimat demo durum/PIN akışı.
    // ============================================================

    private Galvotec.Pos.Contracts.Connections.DeliveryConnectionDto CurrentDeliveryConnection()
    {
        var deliveryEnabled = Has(LicensedModule.Delivery);
        // Credential field names come from localized strings and are matched against the names
        // saved in _deliveryChannels, so switching language can make saved fields show as unset.
        var channels = new (DeliveryChannel channel, string title, bool ready, string description, string helperKey, string helperImport, (string name, string label, bool secret)[] fields)[]
        {
            // (channel, title, ready, description, helperKey, helperImport, fields[name,label,secret])
            (DeliveryChannel.Yemeksepeti, LocalizationService.Tr("Delivery_Yemeksepeti"),
                ready: true, LocalizationService.Tr("Delivery_Yemeksepeti_Desc"),
                helperKey: LocalizationService.Tr("Common_Helper_DeveloperSupport"),
                helperImport: LocalizationService.Tr("Common_Helper_DeveloperSupport"),
                new (string, string, bool)[]
                {
                    (LocalizationService.Tr("Common_Credential_ApiKey"), LocalizationService.Tr("Common_Credential_ApiKey_Label"), false),
                    (LocalizationService.Tr("Common_Credential_ApiSecret"), LocalizationService.Tr("Common_Credential_ApiSecret_Label"), false),
                    (LocalizationService.Tr("Common_Credential_AgentId"), LocalizationService.Tr("Common_Credential_AgentId_Label"), false)
                }),
            (DeliveryChannel.Getir, LocalizationService.Tr("Delivery_Getir"),
                ready: true, LocalizationService.Tr("Delivery_Getir_Desc"),
                helperKey: LocalizationService.Tr("Common_Helper_AccessKey"),
                helperImport: LocalizationService.Tr("Common_Helper_AccessKey"),
                new (string, string, bool)[]
                {
                    (LocalizationService.Tr("Common_Credential_AccessKey"), LocalizationService.Tr("Common_Credential_AccessKey_Label"), true)
                }),
            (DeliveryChannel.Trendyol, LocalizationService.Tr("Delivery_Trendyol"),
                ready: true, LocalizationService.Tr("Delivery_Trendyol_Desc"),
                helperKey: LocalizationService.Tr("Common_Helper_DeveloperSupport"),
                helperImport: LocalizationService.Tr("Common_Helper_DeveloperSupport"),
                new (string, string, bool)[]
                {
                    (LocalizationService.Tr("Common_Credential_ApiKey"), LocalizationService.Tr("Common_Credential_ApiKey_Label"), false),
                    (LocalizationService.Tr("Common_Credential_ApiSecret"), LocalizationService.Tr("Common_Credential_ApiSecret_Label"), true),
                    (LocalizationService.Tr("Common_Credential_SupplierId"), LocalizationService.Tr("Common_Credential_SupplierId_Label"), true)
                }),
            (DeliveryChannel.Yemeksepeti, LocalizationService.Tr("Delivery_YemeksepetiMarket"),
                ready: false, LocalizationService.Tr("Delivery_YemeksepetiMarket_Desc"),
                helperKey: LocalizationService.Tr("Common_Helper_DeveloperKeySoon"),
                helperImport: LocalizationService.Tr("Common_Helper_DeveloperKeySoon"),
                new (string, string, bool)[]
                {
                    (LocalizationService.Tr("Common_Credential_ApiKey"), LocalizationService.Tr("Common_Credential_ApiKey_Label"), true)
                })
        }.Select(g =>
        {
            // TryGetValue and ContainsKey are both used because cfg is default when the key is
            // absent; every cfg access below is guarded by has.
            _deliveryChannels.TryGetValue(g.channel, out var cfg);
            var has = _deliveryChannels.ContainsKey(g.channel);
            // Precedence is license lock, then channel not ready, then saved config; a channel
            // with saved data still shows Locked or ComingSoon when either of those applies.
            var (state, stateLabel) =
                !deliveryEnabled ? (ConnectionState.Locked, LocalizationService.Tr("Connection_Status_Locked"))
                : !g.ready ? (ConnectionState.Disabled, LocalizationService.Tr("Common_Status_ComingSoon"))
                : has ? (cfg.Item3 ? (ConnectionState.Connected, LocalizationService.Tr("Common_Status_Configured")) : (ConnectionState.Warning, LocalizationService.Tr("Common_Status_ConfiguredButDisabled")))
                : (ConnectionState.NotConfigured, LocalizationService.Tr("Common_Status_NotConfigured"));
            return new Galvotec.Pos.Contracts.Connections.DeliveryChannelCardDto(
                g.channel, g.title, state, stateLabel, g.ready, g.description,
                g.helperKey, g.helperImport, LocalizationService.Tr("Common_Helper_DeveloperSupport"), has ? cfg.Item1 : null,
                g.fields.Select(f => new Galvotec.Pos.Contracts.Connections.DeliveryChannelFieldDto(
                    f.name, f.label, f.secret, true, LocalizationService.Tr("Common_Helper_DeveloperSupport"), has && cfg.Item2.Contains(f.name))).ToList(),
                has && cfg.Item3, null,
                has ? DateTimeOffset.Now.AddSeconds(-20) : (DateTimeOffset?)null,
                g.channel == DeliveryChannel.Trendyol ? 24 : 0,
                g.channel == DeliveryChannel.Trendyol);
        }).ToList();
        // The overall status reads active only when the connection is enabled and a secret has
        // been stored.
        return new Galvotec.Pos.Contracts.Connections.DeliveryConnectionDto(
            deliveryEnabled, LocalizationService.Tr("Delivery_ExtraModule"),
            _deliveryEnabled, _deliveryDeviceId, _deliverySecretSet,
            _deliverySecretSet && _deliveryEnabled ? LocalizationService.Tr("Delivery_Status_Active") : LocalizationService.Tr("Common_Status_NotConfigured"),
            LocalizationService.Tr("Delivery_Selector_Adapters"), channels,
            deliveryEnabled ? null : LocalizationService.Tr("License_DeliveryLocked"));
    }

    public Task<Galvotec.Pos.Contracts.Connections.DeliveryConnectionDto> GetDeliveryConnectionAsync(CancellationToken ct = default) => Run(CurrentDeliveryConnection);

    public Task<Galvotec.Pos.Contracts.Connections.DeliveryConnectionDto> SaveDeliveryConnectionAsync(Galvotec.Pos.Contracts.Connections.UpdateDeliveryConnectionRequest r, string approvalPin, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireApproval(Permission.ManageSettings, approvalPin, true);
            _deliveryEnabled = r.Enabled;
            // A blank device id keeps the previous value instead of clearing it.
            _deliveryDeviceId = string.IsNullOrWhiteSpace(r.DeviceId) ? _deliveryDeviceId : r.DeviceId.Trim();
            // Yalnız yeni secret alanı doluysa güncelle.
            if (!string.IsNullOrWhiteSpace(r.DeviceSecret)) _deliverySecretSet = true;
            return CurrentDeliveryConnection();
        });

    // Kanal bazlı kayıt.
    public Task<Galvotec.Pos.Contracts.Connections.DeliveryConnectionDto> SaveDeliveryChannelAsync(DeliveryChannel channel, Galvotec.Pos.Contracts.Connections.SaveDeliveryChannelRequest r, string approvalPin, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireApproval(Permission.ManageSettings, approvalPin, true);
            // The approval PIN is checked before the license, so an unlicensed save with a wrong
            // PIN fails on the PIN.
            if (!Has(LicensedModule.Delivery)) throw ServerError(LocalizationService.Tr("Common_Error_AccessDeniedTitle"), LocalizationService.Tr("License_DeliveryLocked"), HttpStatusCode.Forbidden);
            if (string.IsNullOrWhiteSpace(r.ChannelStoreId)) throw ServerError(LocalizationService.Tr("Common_Error_ValidationTitle"), LocalizationService.Tr("Delivery_Error_StoreRequired"), HttpStatusCode.BadRequest);
            // Credential names accumulate across saves: the previous set is reused and only
            // non-blank values are added, so leaving a field empty keeps it marked as stored and a
            // name is never removed here.
            var between = _deliveryChannels.TryGetValue(channel, out var prev) ? prev.Item2 : new HashSet<string>();
            foreach (var kv in r.Credentials.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))) between.Add(kv.Key);
            // The stored tuple is (store id, credential names, enabled); CurrentDeliveryConnection
            // reads Item1, Item2 and Item3 in that order, so changing the order breaks the card
            // mapping.
            _deliveryChannels[channel] = (r.ChannelStoreId.Trim(), between, r.Enabled);
            return CurrentDeliveryConnection();
        });

    public Task<Galvotec.Pos.Contracts.Connections.DeliveryTestResultDto> TestDeliveryConnectionAsync(CancellationToken ct = default) => Run(() =>
        new Galvotec.Pos.Contracts.Connections.DeliveryTestResultDto(Has(LicensedModule.Delivery),
            LocalizationService.Tr("Common_Helper_DemoOnly"),
            Has(LicensedModule.Delivery) ? LocalizationService.Tr("Delivery_Test_NeedsRealScenario") : LocalizationService.Tr("License_DeliveryLocked")));

    // ============================================================
    // Sadakat / Müşteri Menfaati demo durumu.
    // ============================================================

    private Galvotec.Pos.Contracts.Connections.LoyaltyConnectionDto CurrentLoyaltyConnection()
    {
        var loyaltyEnabled = Has(LicensedModule.Loyalty);
        return new Galvotec.Pos.Contracts.Connections.LoyaltyConnectionDto(
            loyaltyEnabled, LocalizationService.Tr("Loyalty_ExtraModule"),
            _loyaltyEnabled, _loyaltyKeySet,
            DemoCloudUrl,
            (_loyaltyEnabled && _loyaltyKeySet) && loyaltyEnabled && LoyaltyOnline, DateTimeOffset.Now.AddSeconds(-20),
            loyaltyEnabled ? null : LocalizationService.Tr("License_LoyaltyLocked"));
    }

    public Task<Galvotec.Pos.Contracts.Connections.LoyaltyConnectionDto> GetLoyaltyConnectionAsync(CancellationToken ct = default) => Run(CurrentLoyaltyConnection);

    public Task<Galvotec.Pos.Contracts.Connections.LoyaltyConnectionDto> SaveLoyaltyConnectionAsync(Galvotec.Pos.Contracts.Connections.UpdateLoyaltyConnectionRequest r, string approvalPin, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireApproval(Permission.ManageSettings, approvalPin, true);
            var key = r.ApiKey?.Trim();
            // A blank or missing key skips the prefix check, so the enabled flag can be saved
            // without supplying a key.
            if (!string.IsNullOrEmpty(key) && !key.StartsWith(LoyaltyHelper.DefaultKeyPrefix, StringComparison.Ordinal))
                throw ServerError(LocalizationService.Tr("Common_Error_ValidationTitle"), LocalizationService.Tr("Loyalty_Error_ApiKeyPrefix"), HttpStatusCode.BadRequest);
            _loyaltyEnabled = r.Enabled;
            // Yalnız yeni key varsa güncelle.
            if (!string.IsNullOrEmpty(key)) _loyaltyKeySet = true;
            return CurrentLoyaltyConnection();
        });

    public Task<Galvotec.Pos.Contracts.Connections.LoyaltyTestResultDto> TestLoyaltyConnectionAsync(CancellationToken ct = default) => Run(() =>
        new Galvotec.Pos.Contracts.Connections.LoyaltyTestResultDto(Has(LicensedModule.Loyalty),
            Has(LicensedModule.Loyalty) ? LocalizationService.Tr("Loyalty_Test_DemoOffline") : LocalizationService.Tr("License_LoyaltyLocked")));

    // ============================================================
    // Yedek panosu durum/PIN akışı: en fazla 3 gönderim; lisanssız durumlar.
    // ============================================================

    private Galvotec.Pos.Contracts.Connections.RecoveryStatusDto CurrentRecovery()
    {
        // Passphrase counts as stale only when one exists, _passphraseVerifiedAt has been set, and more than 365
        // days have passed; with _passphraseVerifiedAt null the passphrase is never reported stale.
        var passStale = _backupSettings.HasPassphrase && _passphraseVerifiedAt is { } setAt
                        && DateTimeOffset.Now - setAt > TimeSpan.FromDays(365);
        return new Galvotec.Pos.Contracts.Connections.RecoveryStatusDto(
            _recoveryEmailVerified ? Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.MaskEmail(_recoveryEmail) : null, _recoveryEmailVerified, _lastKitSentAt, _passphraseVerifiedAt,
            passStale,
            _backupSettings.HasPassphrase
                ? (passStale ? string.Format(LocalizationService.Tr("Recovery_Error_PassphraseExpired"), _passphraseVerifiedAt) : null)
                : LocalizationService.Tr("Recovery_Error_NotConfigured"));
    }

    private Galvotec.Pos.Contracts.Connections.CloudBackupStatusDto CurrentCloudBackup()
    {
        var licensed = Has(LicensedModule.CloudBackup);
        return new Galvotec.Pos.Contracts.Connections.CloudBackupStatusDto(
            licensed, LocalizationService.Tr("Cloud_ExtraModule"), ymv.IsTrial, _cloudUpload,
            LocalizationService.Tr("Cloud_Status_Active"),
            _backupSettings.HasPassphrase, _backupSettings.LastSuccessAt, _lastCloudBackupAt,
            _lastCloudBackupAt is { } cloudAt ? string.Format(LocalizationService.Tr("Cloud_LastBackup_Format"), cloudAt) : null, null, 0, true,
            CurrentRecovery(),
            Has(LicensedModule.CloudBackup) ? null : LocalizationService.Tr("Cloud_Alert_Locked"),
            Has(LicensedModule.CloudBackup)
                ? (_lastCloudBackupAt is null ? LocalizationService.Tr("Cloud_Ok_NoBackup") : LocalizationService.Tr("Cloud_Ok_LastBackup"))
                : LocalizationService.Tr("Cloud_Error_NotLicensed"),
            false);
    }

    public Task<Galvotec.Pos.Contracts.Connections.CloudBackupStatusDto> GetCloudBackupAsync(CancellationToken ct = default) => Run(CurrentCloudBackup);

    public Task<Galvotec.Pos.Contracts.Connections.CloudBackupStatusDto> SetCloudBackupAsync(Galvotec.Pos.Contracts.Connections.UpdateCloudBackupRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireApproval(Permission.ManageSettings, null, false);
            var dto = CurrentCloudBackup();
            // No upload state is changed here; turning uploads off only swaps the message on the
            // current status.
            return r.UploadEnabled ? dto : dto with { Message = LocalizationService.Tr("Cloud_Alert_Offline") };
        });

    public Task<Galvotec.Pos.Contracts.Connections.CloudBackupUploadResultDto> UploadBackupNowAsync(CancellationToken ct = default) => Run(() =>
        // The demo reaches no cloud: the latest local backup is reported as not uploaded.
        new Galvotec.Pos.Contracts.Connections.CloudBackupUploadResultDto(
            _backups.LastOrDefault() ?? new BackupEntryDto(string.Empty, 0, DateTimeOffset.Now, BackupKind.Manual, BackupKeyKind.Machine, false), false,
            Has(LicensedModule.CloudBackup) ? LocalizationService.Tr("Cloud_Status_Error") : LocalizationService.Tr("License_CloudBackupLocked")));

    public Task<Galvotec.Pos.Contracts.Connections.CloudBackupListDto> ListCloudBackupsAsync(CancellationToken ct = default) => Run(() =>
        new Galvotec.Pos.Contracts.Connections.CloudBackupListDto([], 0, 0,
            Has(LicensedModule.CloudBackup) ? LocalizationService.Tr("Common_Helper_DemoOnly") : LocalizationService.Tr("License_CloudBackupLocked"),
            _backupSettings.KeepDaily, _backupSettings.KeepWeekly));

    public Task<RestoreBackupResultDto> RestoreFromCloudAsync(Galvotec.Pos.Contracts.Connections.RestoreFromCloudRequest r, string approvalPin, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireApproval(Permission.ManageSettings, approvalPin, true);
            if (!r.Confirm) throw ServerError(LocalizationService.Tr("Common_Error_ValidationTitle"), LocalizationService.Tr("Restore_Error_NotConfirmed"), HttpStatusCode.BadRequest);
            return new RestoreBackupResultDto(LocalizationService.Tr("Restore_Result_RestartTitle"),
                $"Yedek {DateTime.Now:yyyy-MM-dd HH:mm} kaydedildi. Geri yükleme sonraki başlatmada uygulanacak.", DateTimeOffset.Now,
                LocalizationService.Tr("Restore_Status_Staged"), 0, null);
        });

    private string DemoPassphraseOrDefault => _backupPassphrase ?? LocalizationService.Tr("Recovery_Demo_DefaultPassphraseHelper");

    public Task<Galvotec.Pos.Contracts.Connections.RecoveryEmailStartResultDto> StartRecoveryEmailAsync(
        Galvotec.Pos.Contracts.Connections.RecoveryEmailStartDto r, CancellationToken ct = default) => Run(() =>
        {
            RequireApproval(Permission.ManageSettings, null, false);
            if (!Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.IsValidEmail(r.Email))
                throw ServerError(LocalizationService.Tr("Common_Error_ValidationTitle"), LocalizationService.Tr("Recovery_Demo_InvalidEmail"), HttpStatusCode.BadRequest);
            // The address is stored normalized and verification resets to false, so changing the
            // e-mail always requires a new code.
            _recoveryEmail = Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.NormalizeEmail(r.Email);
            _recoveryEmailVerified = false;
            // The returned 600 is the code lifetime given to the client; nothing in the demo
            // enforces it.
            return new Galvotec.Pos.Contracts.Connections.RecoveryEmailStartResultDto(Guid.NewGuid(), 600,
                Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.MaskEmail(r.Email) + LocalizationService.Tr("Recovery_Demo_CodeSentSuffix"));
        });

    public Task<Galvotec.Pos.Contracts.Connections.RecoveryStatusDto> VerifyRecoveryEmailAsync(
        Galvotec.Pos.Contracts.Connections.RecoveryEmailVerifyDto r, CancellationToken ct = default) => Run(() =>
        {
            RequireApproval(Permission.ManageSettings, null, false);
            // Verification needs both the demo code and the same normalized address given at
            // start; a different address with the right code fails with 422.
            if (r.Code != DemoEmailCode
                || !string.Equals(_recoveryEmail, Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.NormalizeEmail(r.Email), StringComparison.Ordinal))
                throw ServerError(LocalizationService.Tr("Recovery_Error_InvalidCode"), LocalizationService.Tr("Recovery_Demo_WrongCode"),
                    HttpStatusCode.UnprocessableEntity);
            _recoveryEmailVerified = true;
            return CurrentRecovery();
        });

    public Task<RecoveryKitEmailResultDto> EmailRecoveryKitAsync(RecoveryKitRequest r, string approvalPin,
        CancellationToken ct = default) => Run(() =>
        {
            RequireApproval(Permission.ManageSettings, approvalPin, true);
            // The passphrase check runs before the verified-email check, so a wrong passphrase is
            // reported as such even when the e-mail is also unverified.
            if (r.Passphrase != DemoPassphraseOrDefault)
                throw ServerError(LocalizationService.Tr("Granular_Error_InvalidPassphrase"), LocalizationService.Tr("Cash_Granular_PassphraseInvalid"), HttpStatusCode.UnprocessableEntity);
            if (!_recoveryEmailVerified)
                throw ServerError(LocalizationService.Tr("Recovery_Error_InvalidCode"), LocalizationService.Tr("Recovery_Demo_EmailNotVerified"), HttpStatusCode.UnprocessableEntity);
            // The send cap is checked before any state changes, so the third successful send
            // leaves _kitEmailsSent at 3 and the message reports 0 remaining; a fourth attempt returns 429
            // without touching _lastKitSentAt or _passphraseVerifiedAt.
            if (_kitEmailsSent >= 3)
                throw ServerError(LocalizationService.Tr("Recovery_Error_InvalidCode"), LocalizationService.Tr("Recovery_Demo_TooManySends"), HttpStatusCode.TooManyRequests);
            _kitEmailsSent++;
            RecoveryKitsSent++;
            _lastKitSentAt = DateTimeOffset.Now;
            _passphraseVerifiedAt = DateTimeOffset.Now;
            var masked = Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.MaskEmail(_recoveryEmail);
            return new RecoveryKitEmailResultDto(true, string.Format(LocalizationService.Tr("Recovery_Demo_SendSuccess_Format"), masked, 3 - _kitEmailsSent), masked, DateTimeOffset.Now);
        });

    public Task<RecoveryKitDocumentDto> RevealRecoveryKitAsync(RecoveryKitRequest r, string approvalPin,
        CancellationToken ct = default) => Run(() =>
        {
            RequireApproval(Permission.ManageSettings, approvalPin, true);
            if (r.Passphrase != DemoPassphraseOrDefault)
                throw ServerError(LocalizationService.Tr("Granular_Error_InvalidPassphrase"), LocalizationService.Tr("Cash_Granular_PassphraseInvalid"), HttpStatusCode.UnprocessableEntity);
            // Revealing the kit updates the passphrase timestamp _passphraseVerifiedAt, which resets the one-year
            // staleness window without using a send.
            _passphraseVerifiedAt = DateTimeOffset.Now;
            return new RecoveryKitDocumentDto(LocalizationService.Tr("Recovery_Document_Subject"),
                Galvotec.Pos.Licensing.Protocol.RecoveryKitContent.Text(_settings.RestaurantName, r.Passphrase, DateTimeOffset.Now, false), DateTimeOffset.Now);
        });

    public bool CounterTopUpDisabledInCloud { get; set; }
    public int CounterTopUpOfflineCount { get; set; }
    public bool CounterTopUpExpireNextCreate { get; set; }
    public bool CounterTopUpCloudMismatch { get; set; }
    public int CounterTopUpCreateCalls { get; private set; }
    public int CounterTopUpCloudCalls { get; private set; }
    public decimal CounterTopUpThreshold { get; set; } = 100m;
    public string? LastCounterTopUpApprovalPin { get; private set; }
    public string? LastCounterTopUpManagerPin { get; private set; }

    public void MarkCounterTopUpSpent(Guid id)
    {
        // All reads and writes of _counterTopUps go through the _lock lock; an unknown id is ignored.
        lock (_lock)
        {
            var entry = _counterTopUps.FirstOrDefault(x => x.Dto.Id == id);
            if (entry != null) entry.Spent = true;
        }
    }

    public IReadOnlyList<LoyaltyCounterTopUpDto> CounterTopUpsSnapshot()
    {
        lock (_lock) return _counterTopUps.Select(t => t.Dto).ToList();
    }

    private LoyaltyCounterTopUpSettingsDto CurrentCounterTopUp()
    {
        // Checks run in order license, configuration, online, cloud availability; the first
        // failure decides which message is shown.
        if (!Has(LicensedModule.Loyalty)) return Offline(BackupR.LoyaltyLockedMessage);
        if (!_loyaltyEnabled || !_loyaltyKeySet) return Offline(BackupR.LoyaltyConfigPrompt);
        if (!LoyaltyOnline) return Offline(BackupR.LoyaltyOfflineApiMessage);
        if (CounterTopUpDisabledInCloud) return Offline(BackupR.CtpUnavailable);
        return new LoyaltyCounterTopUpSettingsDto(
            true, null, 50m, 1000m, CounterTopUpThreshold, true, 15);
    }

    public Task<LoyaltyCounterTopUpSettingsDto> GetLoyaltyCounterTopUpSettingsAsync(CancellationToken ct = default)
        => Run(CurrentCounterTopUp);

    public Task<LoyaltyCounterTopUpDto> CreateLoyaltyCounterTopUpAsync(
        LoyaltyCounterTopUpRequest r, string approvalPin, CancellationToken ct = default)
        => CreateCounterTopUpAsync(r, approvalPin, ct);
#if false // written against another LoyaltyCounterTopUpDto; CreateCounterTopUpAsync in DemoPosApi.CreateCounterTopUp.cs creates the real record
        => Run(() =>
    {
        // The call counter and both PINs are recorded before approval, so they capture calls that
        // then fail on the PIN or on any later check.
        CounterTopUpCreateCalls++;
        LastCounterTopUpApprovalPin = approvalPin;
        LastCounterTopUpManagerPin = r.ManagerPin;
        RequireApproval(Permission.ManageSettings, approvalPin, true);
        // Cloud mismatch is checked before cloud-disabled, so when both flags are set the caller
        // sees 409, not 403.
        if (CounterTopUpCloudMismatch) throw ServerError(BackupR.GalriFenAlert, BackupR.CtpCloudMismatch,
            HttpStatusCode.Conflict);
        if (CounterTopUpDisabledInCloud) throw ServerError(BackupR.CtpUnavailable, BackupR.CtpCloudDisabled,
            HttpStatusCode.Forbidden);
        // CounterTopUpOfflineCount is checked before the amount range and only incremented after
        // every check passes, so rejected requests never consume one of the five offline slots;
        // the sixth successful create in a row returns 429 until the counter is reset externally.
        if (CounterTopUpOfflineCount >= 5) throw ServerError(BackupR.CtpOfflineLimit, BackupR.CtpOfflineLimit,
            HttpStatusCode.TooManyRequests);
        // The range is inclusive: 50 and 1000 are accepted, 49.99 and 1000.01 are rejected; these
        // bounds match the min and max returned by CurrentCounterTopUp.
        if (r.Amount < 50m || r.Amount > 1000m) throw ServerError(BackupR.ValidationTitle, BackupR.CtpAmountRange,
            HttpStatusCode.BadRequest);

        CounterTopUpOfflineCount++;
        var now = DateTimeOffset.Now;
        // When CounterTopUpExpireNextCreate is set, the next top-up is created already expired by
        // five minutes, and the flag is cleared immediately, so it affects exactly one create.
        DateTimeOffset? exp = CounterTopUpExpireNextCreate
            ? now.AddMinutes(-5)
            : now.AddHours(24);
        CounterTopUpExpireNextCreate = false;
        var dto2 = new LoyaltyCounterTopUpDto(Guid.NewGuid(), now.Date, r.Amount, CounterTopUpThreshold, true,
            exp, false, now, null);
        // New entries go to the front under the _lock lock, so CounterTopUpsSnapshot lists the
        // newest first.
        lock (_lock) _counterTopUps.Insert(0, new CounterTopUpEntry
        {
            Dto = dto2, Spent = false, StoredUtc = now.ToUniversalTime()
        });
        return dto2;
    });
#endif
}
