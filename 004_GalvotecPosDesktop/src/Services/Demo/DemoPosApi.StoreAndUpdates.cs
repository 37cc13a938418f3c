using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Services.Api;
using gaz = baa.gaz;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<LicenseStatusDto> VerifySetupClaimAsync(SetupClaimVerifyRequest r, CancellationToken ct = default)
        => A(() =>
        {
            Gate();
            // The claim code is single-use: it needs a pending claim whose id matches, and an
            // empty id means no claim is pending.
            if (yrz == Guid.Empty || r.ClaimId != yrz
                || r.Code != gaz.BCS())
                throw A(gaz.ZQ(), gaz.BlQ(), HttpStatusCode.UnprocessableEntity);
            // Clearing the claim id before the licence is built means a second call with the same
            // code always fails.
            yrz = Guid.Empty;
            // A successful claim always leaves a 30-day trial with the demo licence id.
            ymv = A(LicenseStateCode.Valid, false, true, 30) with { LicenseId = DemoLicenseId };
            return ymv;
        });

    public Task<TrialOtpEmailResultDto> SendTrialOtpEmailAsync(TrialOtpEmailRequestDto r, CancellationToken ct = default)
        => A(() =>
        {
            Gate();
            if (r.ChallengeId != yrt)
                throw A(gaz.Blq(), gaz.BlR(), HttpStatusCode.UnprocessableEntity);
            return new TrialOtpEmailResultDto(true, r.Email, gaz.Blr());
        });

    public Task<TrialStartResultDto> StartTrialAsync(TrialStartRequestDto r, CancellationToken ct = default)
        => A(() =>
        {
            Gate();
            // Both the challenge id and the OTP code must match before consent or contact details
            // are looked at, so a wrong code reports that error first.
            if (r.ChallengeId != yrt || r.OtpCode != gaz.BCS())
                throw A(gaz.Blq(), gaz.BlS(), HttpStatusCode.UnprocessableEntity);
            if (!r.KvkkAccepted)
                throw A(gaz.Qj(), gaz.Bls(), HttpStatusCode.BadRequest);
            // Email and city are only required when TrialRequiresContactDetails is set; the thrown
            // error carries field-level messages for both fields.
            if (TrialRequiresContactDetails && (string.IsNullOrWhiteSpace(r.Email)
                || string.IsNullOrWhiteSpace(r.City)))
            {
                throw new ApiException(HttpStatusCode.BadRequest, gaz.Qj(), gaz.BlT(), null,
                    new Dictionary<string, string[]> { [gaz.BBe()] = [gaz.Blt()], [gaz.BBF()] = [gaz.BlU()] });
            }
            LastTrialStart = r;
            SetTrial(14);
            // If the trial state has no end date, the result falls back to 14 days from now.
            return new TrialStartResultDto(ymv, ymv.TrialEndsAt ?? DateTime.UtcNow.AddDays(14), 14);
        });

    /// <summary>
    /// Guard for the trial and setup flows. Checks run in this order: a remote machine is refused
    /// (403) before a conflict state (409) and before the offline check (503).
    /// </summary>
    private void Gate()
    {
        if (SetupFromRemoteMachine)
            throw A(gaz.Qs(), gaz.avV(), HttpStatusCode.Forbidden);
        if (!yhl)
            throw A(gaz.avv(), gaz.avW(), HttpStatusCode.Conflict);
        if (TrialOffline)
            throw A(gaz.agx(), gaz.avw(), HttpStatusCode.ServiceUnavailable);
    }

    public Task<LicenseCheckResultDto> CheckLicenseAsync(CancellationToken ct = default)
        => A(By);

    public Task<StoreModulesDto> GetStoreModulesAsync(CancellationToken ct = default)
        => A(BZ);

    public Task<StoreQuoteDto> GetModuleQuoteAsync(LicensedModule module, CancellationToken ct = default)
        => A(() =>
        {
            // Module quotes always require the ManageLicense permission; upgrade quotes below skip
            // that check when MembershipLocked is set.
            A(Permission.ManageSettings, null, false);
            // Trial licences cannot buy modules or upgrades; this throws 409 while the licence is
            // a trial.
            CommercialLicenseAvailable();
            yrs = module;
            // With no licence expiry set, the prorating period runs six months from now.
            var absoluteEnd = ymv.ExpiresAt ?? DateTime.UtcNow.AddMonths(6);
            var total = Math.Round((ModulePrice(module) ?? 1000m)
                * (decimal)Math.Max(1, (absoluteEnd - DateTime.UtcNow).TotalDays) / 365m * 1.2m, 2);
            return LastQuote = new StoreQuoteDto(
                StoreQuoteKind.ModuleActivation, module, null, a(module) + gaz.Blu(),
                total, gaz.TM(), absoluteEnd, gaz.BlV(),
                gaz.aXO() + Guid.NewGuid().ToString(gaz.VK()).Substring(0, 8), DateTime.UtcNow.AddMinutes(15));
        });

    public Task<StoreQuoteDto> GetRenewalQuoteAsync(CancellationToken ct = default)
        => A(Bz);

    public Task<StoreQuoteDto> GetUpgradeQuoteAsync(string edition, CancellationToken ct = default)
        => A(() =>
        {
            if (!MembershipLocked) A(Permission.ManageSettings, null, false);
            CommercialLicenseAvailable();
            return LastQuote = new StoreQuoteDto(
                StoreQuoteKind.LicenseUpgrade, null, edition, edition + gaz.Blv(), 12500m,
                gaz.TM(), ymv.ExpiresAt,
                gaz.BlW(),
                gaz.aXO() + Guid.NewGuid().ToString(gaz.VK()).Substring(0, 8), DateTime.UtcNow.AddMinutes(15));
        });

    private void CommercialLicenseAvailable()
    {
        if (ymv.IsTrial)
            throw A(gaz.avX(), gaz.avx(), HttpStatusCode.Conflict);
    }

    private static decimal? ModulePrice(LicensedModule m) => m switch
    {
        LicensedModule.Delivery => 2050m,
        LicensedModule.Inventory => 2430m,
        LicensedModule.Tables => 13500m,
#if false // the floor and reservation modules are one module (Tables) here; the arm above prices it
        LicensedModule.Tables => 5290m,
#endif
        _ => null,
    };

    private static string ModuleLabel(LicensedModule m) => m switch
    {
        LicensedModule.Inventory => gaz.avY(),
        LicensedModule.Tables => gaz.avy(),
        LicensedModule.QrMenu => gaz.avZ(),
#if false // the stock modules are one module (Inventory) here, labelled above; LicensedModule holds no printer pool
        LicensedModule.Inventory => gaz.avz(),
#endif
        LicensedModule.KitchenDisplay => gaz.aWA(),
#if false
        LicensedModule.PrinterPool => gaz.aWa(),
#endif
        _ => a(m),
    };

    public bool NotificationSummaryAvailable
    {
        get => _notificationSummaryAvailable;
        set => _notificationSummaryAvailable = value;
    }
    public int NotificationSummaryRequests
    {
        get => _notificationSummaryRequests;
        private set => _notificationSummaryRequests = value;
    }
    public List<NotificationCountDto> NotificationSummaryExtra => _notificationSummaryExtra;
    public Task<NotificationSummaryDto> GetNotificationSummaryAsync(CancellationToken ct = default)
        => Run(GetNotificationSummary);

    public bool ProductAvailabilityAvailable
    {
        get => _productAvailabilityAvailable;
        set => _productAvailabilityAvailable = value;
    }
    public bool AutoReopenAtDayStart
    {
        get => _autoReopenAtDayStart;
        set => _autoReopenAtDayStart = value;
    }
    public int ProductAvailabilityRequests
    {
        get => _productAvailabilityRequests;
        private set => _productAvailabilityRequests = value;
    }
    public Queue<Exception> AvailabilityFailures => _availabilityFailures;
    public Task<ProductAvailabilityDto> SetProductAvailabilityAsync(Guid productId, bool soldOut, CancellationToken ct = default)
        => Run(() =>
        {
            // The request is counted before any check, so failed and refused calls are counted
            // too.
            ProductAvailabilityRequests++;
            // When the feature is switched off, the call fails as a server-update-required error
            // with 404.
            if (!ProductAvailabilityAvailable)
                throw ApiException.ServerUpdateRequired(gaz.aZj(), HttpStatusCode.NotFound);
            // Queued failures are thrown one per call in FIFO order, before the permission and
            // product checks run.
            if (AvailabilityFailures.TryDequeue(out var failure)) throw failure;
            var session = CurrentUser();
            if (!_roles[session.RoleId].Permissions.Contains(Permission.ChangeProductAvailability))
                throw Err(gaz.QO(), gaz.aPl(), HttpStatusCode.Forbidden);
            var product = _products.GetValueOrDefault(productId) ?? throw Err(gaz.aIm(), gaz.aTw(), HttpStatusCode.NotFound);
            // Inactive products cannot be marked sold out or back in stock.
            if (!product.IsActive)
                throw Err(gaz.aTX(), gaz.Blx(), HttpStatusCode.UnprocessableEntity);
            return AvailabilityOf(MarkAvailability(product, soldOut, session.Name, gaz.aWB()), (product.SoldOutAt is not null) != soldOut);
        });

    public Task<ProductAvailabilityOverviewDto> GetProductAvailabilityAsync(CancellationToken ct = default)
        => Run(GetProductAvailability);

    private ProductDto Availability(ProductDto product, bool soldOut, string by, DateTimeOffset at)
    {
        // Clearing sold-out wipes its time, author and source; the change time is updated either
        // way.
        var next = product with
        {
            SoldOutAt = soldOut ? at : null,
            SoldOutBy = soldOut ? by : null,
            SoldOutSource = soldOut ? ProductSoldOutSource.Manual : null,
            AvailabilityChangedAt = at,
        };
        _products[product.Id] = next;
        return next;
    }

    private DateTimeOffset NextAvailabilityStamp()
    {
        // Stamps must strictly increase: if the clock has not moved past the last stamp, this one
        // is the last plus one tick, so two changes made in the same instant still sort in order.
        var now = DateTimeOffset.Now;
        if (now <= _lastAvailabilityStamp)
            now = _lastAvailabilityStamp.AddTicks(1);
        return _lastAvailabilityStamp = now;
    }

    /// <summary>Uzak kasa değişikliği simülasyonu.</summary>
    public void SimulateRemoteAvailability(Guid productId, bool soldOut, string by = "Kasa 2")
    {
        lock (_lock)
        {
            MarkAvailability(_products[productId], soldOut, by, gaz.aWB());
        }
    }

    /// <summary>Gün başlangıcı otomatik açılışın deterministik dublörü.</summary>
    public int SimulateDayStartReopen()
    {
        lock (_lock)
        {
            var at = NextAvailabilityStamp();
            // The first ToList takes a snapshot of the matching products, so the Select can write
            // back into _products without changing the collection it is enumerating.
            var changes = _products.Values
                .Where(p => p.SoldOutAt != null && p.SoldOutSource == ProductSoldOutSource.DayStartReopen)
                .ToList()
                .Select(p =>
                {
                    _products[p.Id] = p with
                    {
                        SoldOutAt = null,
                        SoldOutBy = null,
                        SoldOutSource = null,
                        AvailabilityChangedAt = at,
                    };
                    return new ProductAvailabilityChange(p.Id, false, null, null, null, at);
                })
                .ToList();
            // With nothing to reopen, no event is raised and _dayStartReopens is left as it is.
            if (changes.Count == 0) return 0;
            // The counter only moves when at least one product actually changed.
            _dayStartReopens++;
            _realtime?.Publish(new ProductAvailabilityChangedEvent(
                changes, gaz.aWb(), at));
            return changes.Count;
        }
    }
    public Task<OwnerLinkStatusDto> GetOwnerLinkStatusAsync(CancellationToken ct = default)
        => Run(bB);

    public async Task<OwnerLinkStatusDto> ResendOwnerDayClosesAsync(CancellationToken ct = default)
    {
        GetUser(Permission.ManageSettings, null, false);
        return await GetOwnerLinkStatusAsync(ct);
    }

    public Task<OwnerLinkCodeDto> CreateOwnerLinkCodeAsync(string? approvalPin, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageSettings, approvalPin, true);
            // The code is a uniformly random integer below 100,000,000, formatted by gaz.BlY().
            // The display form below splits it after the first four characters, which needs the
            // formatted code to be at least four characters long.
            var code = RandomNumberGenerator
                .GetInt32(0, 100_000_000)
                .ToString(gaz.BlY(), CultureInfo.InvariantCulture);
            return new OwnerLinkCodeDto(
                code,
                $"{code[..4]}{gaz.YC()}{code[4..]}",
                DateTimeOffset.Now.AddMinutes(10), _settings.RestaurantName);
        });

    public Task<System.Collections.Generic.IReadOnlyList<InsightsLinkedOwnerDto>> GetOwnerLinksAsync(CancellationToken ct = default)
        => Run(GetOwnerLinks);

    public Task RemoveOwnerLinkAsync(Guid linkId, string? approvalPin, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageSettings, approvalPin, true);
            var link = _ownerLinks.FirstOrDefault(l => l.LinkId == linkId)
                ?? throw Err(gaz.aIm(), gaz.Bly(), HttpStatusCode.NotFound);
            // Links with the scope returned by gaz.aQN() cannot be removed and give 403.
            if (link.Scope == gaz.aQN()) throw Err(gaz.BlZ(), gaz.Blz(), HttpStatusCode.Forbidden);
            _ownerLinks.Remove(link);
        });

    public Task<UpdateStatusDto> GetUpdateStatusAsync(CancellationToken ct = default)
        => Run(GetUpdateStatus);

    public Task<UpdateStatusDto> DeferUpdateAsync(int hours, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageSettings, null, false);
            // Deferral must be between 1 and 72 hours, and at most 24 when the pending update is
            // mandatory.
            if (hours is < 1 or > 72)
                throw Err(gaz.Qj(), gaz.BMA(), HttpStatusCode.UnprocessableEntity);
            if (_updateStatus.Pending?.Mandatory == true && hours > 24)
                throw Err(gaz.Qj(), gaz.BMa(), HttpStatusCode.UnprocessableEntity);
            // Deferring always clears any install-now request.
            return _updateStatus = _updateStatus with
            {
                State = UpdateState.Deferred,
                DeferredUntil = DateTimeOffset.Now.AddHours(hours),
                InstallNowRequested = false,
            };
        });

    public Task<UpdateStatusDto> InstallUpdateNowAsync(CancellationToken ct = default)
        => Run(InstallUpdateNow);

    public Task<UpdateStatusDto> ScheduleUpdateTonightAsync(CancellationToken ct = default)
        => Run(ScheduleUpdateTonight);

    public Task<UpdateStatusDto> CheckUpdateNowAsync(CancellationToken ct = default)
        => Run(CheckUpdateNow);

    public void SetUpdateStatus(UpdateStatusDto status) => _updateStatus = status;

    private IReadOnlyList<BackupEntryDto> BackupEntries()
    {
        GetUser(Permission.ManageSettings, null, false);
        // Backups are returned newest first.
        return _backups.OrderByDescending(b => b.CreatedAt).ToList();
    }

    private BackupSettingsDto BackupConfig()
    {
        GetUser(Permission.ManageSettings, null, false);
        return _backupSettings!;
    }

    private CashSessionDto? BackOfficeOpenCashSession()
        => _activeCashSession is null ? null : ShapeSession(_activeCashSession, SupervisorCaps());

    private AutoCloseResultDto? DayCloseCalculation()
    {
        if (DayCloseStatusMissing) throw Err(gaz.aIm(), gaz.aWp(), HttpStatusCode.NotFound);
        return DemoTriggerAutoClose();
    }

    private DayCloseStatusDto DayCloseCheck()
    {
        if (DayCloseStatusMissing) throw Err(gaz.aIm(), gaz.aWp(), HttpStatusCode.NotFound);
        var permissions = _roles[CurrentUser().RoleId].Permissions;
        if (!permissions.Contains(Permission.ManageSettings)
            && !permissions.Contains(Permission.CloseShift))
            throw Err(gaz.QO(), gaz.aWQ(), HttpStatusCode.Forbidden);
        // When no other target day is found, the target falls back to _today.
        var targetCandidate = FirstPendingDay(_today);
        var target = targetCandidate ?? _today;
        var pending = _orders.Values.Count(o => o.BusinessDate == target
            && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Open));
        var open = _activeCashSession;
        // Authorization is only filled when the cash session is open and belongs to the target
        // day; in every other case it is empty.
        IReadOnlyList<string> authorization = open is null || open.Status != CashSessionStatus.Open || open.BusinessDate != target
            ? Array.Empty<string>()
            : new List<string> { open.RegisterName };
        return new DayCloseStatusDto(_today, target, targetCandidate, pending, authorization,
            _orders.Values.Select(o => o.BusinessDate).Append(_today).Where(IsUnclosedDay).Distinct().Any(HasFiscalReceipts),
            LastClosedDrawer(), _lastAutoClose,
            _orders.Values.Where(IsSale).Select(o => (DateTimeOffset?)(o.ClosedAt ?? o.CreatedAt)).Max(),
            null);
    }

    private bool IsUnclosedDay(DateOnly day)
        => day <= _today && !_businessDays.Any(x => x.Date == day);

    private bool HasFiscalReceipts(DateOnly day)
        => BuildEndOfDayReport(day).FiscalReceiptCount > 0;
}
