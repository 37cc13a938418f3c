using System.Net;
using System.Security.Cryptography;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// İnternetsiz, kayıtsız tanıtım modu için sahte POS sunucusu.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private void SeedDemoOrders()
    {
        var waiter = _users.Values.First(u => u.Pin == baa.gaz.ava());
        var cashier = _users.Values.First(u => u.Pin == baa.gaz.avA());
        var now = DateTimeOffset.Now;

        _activeCashSession = new DemoCashSession
        {
            Id = Guid.NewGuid(),
            RegisterName = baa.gaz.aoS(),
            BusinessDate = _today,
            OpeningFloat = 500m,
            OpenedBy = cashier.Name,
            OpenedAt = now.AddHours(-6),
        };

        // Sample open orders. The table number and the count seem to give each order's age and
        // guest count, and the tuples are item and quantity.
        SampleOrder(SampleTable(baa.gaz.avL()), waiter, 48, 3,
            [(baa.gaz.aqJ(), 3m), (baa.gaz.aRH(), 2m), (baa.gaz.alU(), 3m)]);

        SampleOrder(SampleTable(baa.gaz.avl()), waiter, 22, 2,
            [(baa.gaz.arF(), 1m), (baa.gaz.aql(), 1m), (baa.gaz.aMe(), 2m), (baa.gaz.aqN(), 1m)]);

        SampleOrder(SampleTable(baa.gaz.avM()), cashier, 75, 4,
            [(baa.gaz.aVJ(), 2m), (baa.gaz.aMf(), 2m), (baa.gaz.ahS(), 4m)])
            .WaiterCalled = true;

        SampleOrder(SampleTable(baa.gaz.avm()), waiter, 12, 2,
            [(baa.gaz.alY(), 4m), (baa.gaz.alU(), 2m)]);

        SampleOrder(SampleTable(baa.gaz.avN()), waiter, 35, 2,
            [(baa.gaz.ahP(), 2m), (baa.gaz.aVn(), 1m)]);

        // Paket sipariş: masasız.
        SampleOrder(null, cashier, 6, 1,
            [(baa.gaz.aRx(), 2m), (baa.gaz.alU(), 2m)]);

        // These two tables get a different display value without having an order.
        SampleTable(baa.gaz.avn()).ReservationJson = baa.gaz.avO();
        SampleTable(baa.gaz.avo()).ReservationJson = baa.gaz.aqI();

        (string, decimal)[][] paidItems =
        [
            [(baa.gaz.aqL(), 2m), (baa.gaz.alU(), 2m)],
            [(baa.gaz.aqK(), 1m), (baa.gaz.ahS(), 2m)],
            [(baa.gaz.aqo(), 1m), (baa.gaz.aMe(), 1m), (baa.gaz.aqP(), 1m)],
            [(baa.gaz.asb(), 2m), (baa.gaz.aME(), 2m), (baa.gaz.aMf(), 1m)],
        ];
        PaymentType[] paidTypes = [PaymentType.Cash, PaymentType.CreditCard, PaymentType.MealCard, PaymentType.CreditCard];

        for (int i = 0; i < paidItems.Length; i++)
        {
            // Paid orders go on tables numbered 12 to 15. Waiter and cashier alternate, and each
            // order is 50 older than the one before, starting at 300.
            var paidOrder = SampleOrder(SampleTable($"{baa.gaz.avd()}{12 + i}"),
                i % 2 == 0 ? waiter : cashier, 300 - i * 50, 2, paidItems[i]);
            var paid = Calc(paidOrder).Total;
            paidOrder.Payments.Add(new PaymentDto(
                Guid.NewGuid(),
                paidTypes[i],
                paidTypes[i] == PaymentType.MealCard ? MealCardType.Sodexo : null,
                paid,
                paidTypes[i] == PaymentType.Cash ? Math.Ceiling(paid / 100m) * 100m : paid,
                paidTypes[i] == PaymentType.Cash ? Math.Ceiling(paid / 100m) * 100m - paid : 0m,
                null,
                null,
                cashier.Name,
                paidOrder.CreatedAt.AddMinutes(40),
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                false,
                null,
                null));
            paidOrder.Status = OrderStatus.Closed;
            paidOrder.ClosedAt = paidOrder.CreatedAt.AddMinutes(40);
            // Each paid order takes the next receipt number from _receiptCounter, and the counter is advanced
            // after it is read.
            paidOrder.FiscalNumber = baa.gaz.arK() + (_receiptCounter++).ToString(baa.gaz.avP());
        }

        // İptal edilmiş bir satır gösterimi.
        var cancelOrder = _orders.Values.First(o => o.TableName == baa.gaz.avl());
        // The cancelled line is a copy of the order's last line with a new id, added next to the
        // original so that both are shown.
        var cancelled = cancelOrder.Lines.Last().CloneWithId(Guid.NewGuid());
        cancelled.Status = LineStatus.Voided;
        cancelled.VoidReason = baa.gaz.aFH();
        cancelled.VoidedByName = waiter.Name + baa.gaz.avp();
        cancelled.VoidedAt = now.AddMinutes(-10);
        cancelled.VoidedAfterKitchenTicket = true;
        cancelOrder.Lines.Add(cancelled);
    }

    public Task<SupportHealthDto> GetSupportHealthAsync(CancellationToken ct = default)
        => Run<SupportHealthDto>(GetSupportHealth);

    public Task<(byte[], string)> GetSupportBundleAsync(CancellationToken ct = default)
        => Run<(byte[], string)>(GetSupportBundle);

    public Task<IReadOnlyList<RemoteSupportSessionDto>> GetRemoteSupportSessionsAsync(CancellationToken ct = default)
        => Run<IReadOnlyList<RemoteSupportSessionDto>>(GetRemoteSupportSessions);

    public Task<RemoteSupportSessionDto> StartRemoteSupportAsync(StartRemoteSupportRequest request, string approvalPin, CancellationToken ct = default)
    {
        return Run<RemoteSupportSessionDto>(() =>
        {
            var approver = GetUser(Permission.ManageSettings, approvalPin, true);
            var staffName = (request.StaffName ?? baa.gaz.pX()).Trim();
            if (staffName.Length == 0)
            {
                staffName = baa.gaz.aog();
            }
            // Staff name must be 2 to 60 characters after trimming. A null name falls back to one
            // default text and a blank name to another, and both still go through this length
            // check.
            if (staffName.Length < 2 || staffName.Length > 60)
            {
                throw Err(baa.gaz.Qj(), baa.gaz.BlL(), HttpStatusCode.UnprocessableEntity);
            }

            var now = DateTimeOffset.Now;
            // Only one support session is active at a time. Starting a new one ends every active
            // session at the same instant the new one starts.
            foreach (var active in _remoteSupportSessions.Where(s => s.IsActive))
            {
                active.IsActive = false;
                active.EndedAt = now;
            }

            // A Kod16Destek request gets no consent code and starts with a cloud state. Otherwise
            // the code is a random value below 1,000,000, formatted with the text from Bll. The
            // requested minutes are clamped to 15..120, so a request for 5 expires after 15
            // minutes and a request for 300 after 120.
            var session = new RemoteSupportSessionDto
            {
                Id = Guid.NewGuid(),
                ConsentCode = request.Kod16Destek
                    ? null
                    : RandomNumberGenerator.GetInt32(0, 1000000).ToString(baa.gaz.Bll()),
                StaffName = staffName,
                ApprovedBy = approver.Name,
                StartedAt = now,
                ExpiresAt = now.AddMinutes(Math.Clamp(request.Minutes, 15, 120)),
                Note = request.Note,
                IsActive = true,
                Mode = request.Kod16Destek ? baa.gaz.Blm() : baa.gaz.BlM(),
                CloudState = request.Kod16Destek ? baa.gaz.aoJ() : null,
            };

            // Onay kodu yalnızca başlatan çağrıya döner, listede saklanmaz.
            var consentCode = session.ConsentCode;
            // The stored session must carry no consent code, so later listings and copies cannot
            // reveal it. This line has to run before the insert and the copy.
            session.ConsentCode = null;
            _remoteSupportSessions.Insert(0, session);
            // CopySession leaves out ConsentCode, so the code is put back only on this copy, which
            // is returned to the starting caller.
            var result = CopySession(session);
            result.ConsentCode = consentCode;
            return result;
        });
    }

    /// <summary>
    /// The reason is dropped, and this forwards to the overload without a reason.
    /// </summary>
    public Task<RemoteSupportSessionDto> EndRemoteSupportAsync(Guid id, string reason, CancellationToken ct = default)
        => EndRemoteSupportAsync(id, ct);

    public Task<RemoteSupportSessionDto> ReportRemoteSupportConnectionAsync(Guid id, RemoteSupportConnectionRequest request, CancellationToken ct = default)
    {
        return Run<RemoteSupportSessionDto>(() =>
        {
            GetUser(Permission.ManageSettings, null, false);
            // Only an active session whose Mode equals the Kod16Destek mode can report a
            // connection. Ended sessions and sessions of the other mode give NotFound.
            var session = _remoteSupportSessions.FirstOrDefault(x => x.Id == id && x.IsActive && x.Mode == baa.gaz.Blm());
            if (session is null)
            {
                throw Err(baa.gaz.aIm(), baa.gaz.BlN(), HttpStatusCode.NotFound);
            }
            session.ConnectionId = request.ConnectionId;
            session.CloudState = baa.gaz.Bln();
            return CopySession(session);
        });
    }

    public Task<RemoteSupportSessionDto> EndRemoteSupportAsync(Guid id, CancellationToken ct = default)
    {
        return Run<RemoteSupportSessionDto>(() =>
        {
            GetUser(Permission.ManageSettings, null, false);
            // Ending a session that is already inactive, or an unknown id, gives NotFound, so the
            // same id cannot be ended twice.
            var session = _remoteSupportSessions.FirstOrDefault(x => x.Id == id && x.IsActive);
            if (session is null)
            {
                throw Err(baa.gaz.aIm(), baa.gaz.BlO(), HttpStatusCode.NotFound);
            }
            session.IsActive = false;
            session.EndedAt = DateTimeOffset.Now;
            return CopySession(session);
        });
    }

    /// <summary>
    /// This copy omits ConsentCode on purpose. Every reader outside StartRemoteSupportAsync gets a
    /// session without it.
    /// </summary>
    private static RemoteSupportSessionDto CopySession(RemoteSupportSessionDto session) => new()
    {
        Id = session.Id,
        StaffName = session.StaffName,
        ApprovedBy = session.ApprovedBy,
        StartedAt = session.StartedAt,
        ExpiresAt = session.ExpiresAt,
        EndedAt = session.EndedAt,
        Note = session.Note,
        IsActive = session.IsActive,
        Mode = session.Mode,
        ConnectionId = session.ConnectionId,
        CloudState = session.CloudState,
    };

    public bool TrialOffline
    {
        get => yru;
        set => yru = value;
    }

    public bool TrialRequiresContactDetails
    {
        get => yrv;
        set => yrv = value;
    }

    public StoreQuoteDto? LastQuote
    {
        get => yrw;
        private set => yrw = value;
    }

    public TrialStartRequestDto? LastTrialStart
    {
        get => yrx;
        private set => yrx = value;
    }

    public LoginPurpose? LastLoginPurpose
    {
        get => yry;
        private set => yry = value;
    }

    private static string PurchaseUrl => $"{baa.gaz.avQ()}{DemoLicenseId}";

    /// <summary>
    /// &amp;&amp; binds tighter than or, so this reads as: the state is one of the three membership
    /// states, and CanCloseOut is true.
    /// </summary>
    private bool MembershipLocked =>
        ymv.State is LicenseStateCode.Suspended
            or LicenseStateCode.Expired
            or LicenseStateCode.Revoked
        && ymv.Capabilities.CanCloseOut;

    /// <summary>
    /// This rebuilds the license from a fresh Active/30 base. The cloud (support and backup) module is
    /// removed, so a trial never keeps them. The trial end and the expiry both fall daysLeft days
    /// from now in UTC.
    /// </summary>
    public void SetTrial(int daysLeft)
    {
        lock (_lock)
        {
            var modules = ymv.Modules
                .Where(m => m.Module != LicensedModule.CloudBackup && m.Module != LicensedModule.CloudBackup)
                .ToList();
            ymv = A(LicenseStateCode.Valid, false, true, 30) with
            {
                Message = $"{baa.gaz.avq()}{daysLeft}{baa.gaz.avR()}",
                Modules = modules,
                Capabilities = new LicenseCapabilitiesDto(true, true, true, false, true, true, true, true, false),
                LicenseId = DemoLicenseId,
                IsTrial = true,
                TrialDaysLeft = daysLeft,
                TrialEndsAt = DateTime.UtcNow.AddDays(daysLeft),
                ExpiresAt = DateTime.UtcNow.AddDays(daysLeft),
                PurchaseUrl = PurchaseUrl,
                MaxTerminals = 3,
                Serial = baa.gaz.avr(),
            };
        }
        PublishLicenseChanged();
    }

    /// <summary>
    /// Unlike SetTrial, this keeps the current license and changes only its state fields. It sets
    /// the trial end one hour in the past, so EnsureTrialNotExpired rejects requests from now on.
    /// </summary>
    public void SetTrialExpired()
    {
        lock (_lock)
        {
            ymv = ymv with
            {
                State = LicenseStateCode.TrialExpired,
                Message = baa.gaz.avS(),
                IsOperational = false,
                IsFullyValid = false,
                IsRestricted = false,
                Capabilities = new LicenseCapabilitiesDto(false, true, false, false, false, true, true, true, false),
                LicenseId = DemoLicenseId,
                IsTrial = true,
                TrialDaysLeft = 0,
                TrialEndsAt = DateTime.UtcNow.AddHours(-1),
                PurchaseUrl = PurchaseUrl,
            };
        }
        PublishLicenseChanged();
    }

    public void SetGrace(int daysLeft)
    {
        lock (_lock)
        {
            // Expiry is set three days before the grace end. For example, daysLeft 7 gives an
            // expiry 4 days out and a grace end 7 days out.
            ymv = A(A(LicenseStateCode.Valid, false, true, 30)) with
            {
                State = LicenseStateCode.SubscriptionGrace,
                Message = $"{baa.gaz.avs()}{daysLeft}{baa.gaz.avT()}",
                GraceDaysLeft = daysLeft,
                GraceEndsAt = DateTime.UtcNow.AddDays(daysLeft),
                ExpiresAt = DateTime.UtcNow.AddDays(daysLeft - 3),
                LicenseId = DemoLicenseId,
            };
        }
        PublishLicenseChanged();
    }

    public void SetMembershipLocked(LicenseStateCode state = LicenseStateCode.Suspended)
    {
        lock (_lock)
        {
            ymv = ymv with
            {
                State = state,
                Message = state == LicenseStateCode.Suspended ? baa.gaz.avU() : baa.gaz.avt(),
                IsOperational = false,
                IsFullyValid = false,
                IsRestricted = false,
                Capabilities = new LicenseCapabilitiesDto(false, true, false, true, false, false, true, false, true),
                LicenseId = DemoLicenseId,
                IsTrial = false,
                GraceDaysLeft = null,
            };
        }
        PublishLicenseChanged();
    }

    /// <summary>
    /// Only a flag is set here. The license is not changed until ApplyPendingPayment runs.
    /// </summary>
    public void CompletePayment()
    {
        lock (_lock)
        {
            yrr = true;
        }
    }

    /// <summary>
    /// The license is read once into a local, so every field of the event comes from the same
    /// snapshot, even if ymv is replaced meanwhile.
    /// </summary>
    private void PublishLicenseChanged()
    {
        var license = ymv;
        _realtime?.A(new LicenseStatusChangedEvent(
            license.State,
            license.Message,
            license.IsOperational,
            license.IsRestricted,
            DateTimeOffset.Now,
            null,
            null));
    }

    private LicenseSummaryDto BuildLicenseSummary()
    {
        var license = ymv;
        var canUse = license.Capabilities.CanSell || license.Capabilities.CanViewData;
        var fiscalLink = license.FiscalLink;
        var plan = license.Plan;
        return new LicenseSummaryDto(
            license.State,
            license.Message,
            license.IsOperational,
            license.IsRestricted,
            license.IsTrial,
            license.TrialDaysLeft,
            license.GraceDaysLeft,
            !canUse && license.Capabilities.CanCloseOut,
            license.IsTrial ? license.PurchaseUrl : null,
            canUse,
            fiscalLink?.Closed ?? false,
            fiscalLink is { Closed: true } ? fiscalLink.Message : null,
            plan is not null,
            fiscalLink?.Device?.Warning,
            plan is { OrderLimitExceeded: true } ? plan.Notice : null,
            null);
    }

    /// <summary>
    /// Returns false and changes nothing unless CompletePayment set the flag. The flag is cleared
    /// first, so one payment is applied only once.
    /// </summary>
    private bool ApplyPendingPayment()
    {
        if (!yrr)
        {
            return false;
        }
        yrr = false;

        var modules = ymv.Modules.ToList();
        // A trial that is paid for gains the cloud (support) module. The pending module is added only if
        // it is not already there, so no module appears twice.
        if (ymv.IsTrial && modules.All(m => m.Module != LicensedModule.CloudBackup))
        {
            modules.Add(new LicensedModuleDto(LicensedModule.CloudBackup, a(LicensedModule.CloudBackup)));
        }
        if (yrs is { } pendingModule && modules.All(m => m.Module != pendingModule))
        {
            modules.Add(new LicensedModuleDto(pendingModule, a(pendingModule)));
        }
        yrs = null;

        // The license becomes a fresh Active license that keeps the gathered modules. Any trial,
        // grace or lock state is dropped.
        ymv = A(LicenseStateCode.Valid, false, true, 30) with
        {
            Modules = modules,
            LicenseId = DemoLicenseId,
        };
        PublishLicenseChanged();
        return true;
    }

    private void EnsureLoginAllowed(Guid staffId, LoginPurpose purpose)
    {
        // The purpose is recorded even when login is refused afterwards.
        LastLoginPurpose = purpose;
        if (!MembershipLocked)
        {
            return;
        }
        // While membership is locked, only an Admin login by staff holding ManageSettings gets
        // through. Any other login gives Forbidden carrying the license message.
        if (purpose == LoginPurpose.CloseOut && _roles[_users[staffId].RoleId].Permissions.Contains(Permission.ManageSettings))
        {
            return;
        }
        throw A(
            ymv.State == LicenseStateCode.Suspended ? baa.gaz.ZR() : baa.gaz.QL(),
            ymv.Message,
            HttpStatusCode.Forbidden);
    }

    private void EnsureTrialNotExpired()
    {
        if (ymv.State == LicenseStateCode.TrialExpired)
        {
            throw A(baa.gaz.Zq(), baa.gaz.avu(), HttpStatusCode.Forbidden);
        }
    }

    public Task<TrialOtpResultDto> SendTrialOtpAsync(TrialOtpRequestDto r, CancellationToken ct = default)
        => A<TrialOtpResultDto>(Bx);

    public Task<LicenseStatusDto> SetupActivateAsync(SetupActivateRequest r, CancellationToken ct = default)
    {
        return A<LicenseStatusDto>(() =>
        {
            aa();
            var key = LicenseDisplay.NormalizeKey(r.LicenseKey);
            // A key that fails normalization, or that starts with the prefix from BlP, gives
            // UnprocessableEntity before the license changes.
            if (key is null || key.StartsWith(baa.gaz.BlP(), StringComparison.Ordinal))
            {
                throw A(baa.gaz.ZQ(), baa.gaz.Blp(), HttpStatusCode.UnprocessableEntity);
            }
            ymv = A(LicenseStateCode.Valid, false, true, 30) with
            {
                LicenseId = DemoLicenseId,
            };
            return ymv;
        });
    }

    public Task<SetupClaimOtpResultDto> SendSetupClaimOtpAsync(SetupClaimOtpRequest r, CancellationToken ct = default)
        => A<SetupClaimOtpResultDto>(BY);
}
