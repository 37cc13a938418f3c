using System.Net.Http;
using System.Net;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private const string FiscalSettingsErrorTitle = "ÖKC ayarları kaydedilemedi";

    public Task<CashSessionDto> AddOwnerDrawAsync(Guid sessionId, OwnerDrawRequest r, string? approvalPin,
        CancellationToken ct = default)
        => Run(() =>
        {
            // This check runs first so that a missing permission or a bad PIN fails before any
            // session or account lookup.
            RequireOwnerDrawApproval(approvalPin, out string p);
            DemoCashSession s = SessionFor(sessionId);
            // An empty account id means the shop owner account, which is created or reactivated as
            // needed. Any other id must belong to an active account.
            OwnerAccountDto hesap = (r.OwnerAccountId == Guid.Empty
                ? ShopOwnerAccount()
                : _ownerAccounts.FirstOrDefault(a => a.Id == r.OwnerAccountId && a.IsActive))
                ?? throw Err("Bu kasadan çekim yapılamaz.",
                    "Geçersiz ya da pasif ortak hesabı.", HttpStatusCode.UnprocessableEntity);
            Guid id = Guid.NewGuid();
            DateTimeOffset now = DateTimeOffset.Now;
            string user = CurrentUser().Name;
            s.Movements.Add(new CashMovementDto(id, CashMovementType.Out, r.Amount, "OWNER_DRAW_METHOD",
                user, now, CashMovementPurpose.OwnerDraw,
                null, p, null, hesap.Name, r.Note));
            // The business date comes from local time, so a draw near midnight is filed under the
            // local day.
            _ownerDraws.Add(new OwnerDrawRecord(new OwnerDrawRowDto(id, DateOnly.FromDateTime(now.LocalDateTime), now,
                s.RegisterName, user, p, hesap.Id, hesap.Name, r.Amount, false, null, null, r.Note)));
            return ShapeSession(s, SupervisorCaps());
        });

    private OwnerAccountDto ShopOwnerAccount()
    {
        // The shop account is looked up by name, not by id. The first match wins, and a missing
        // one is added as an active Shop account.
        int idx = _ownerAccounts.FindIndex(a => a.Name == DemoCashConstants.ShopOwnerAccountName);
        if (idx < 0)
        {
            _ownerAccounts.Add(new OwnerAccountDto(Guid.NewGuid(), DemoCashConstants.ShopOwnerAccountName,
                OwnerAccountKind.Cash, true));
            return _ownerAccounts[^1];
        }
        // A deactivated shop account is turned back on, so a default draw never fails for being
        // inactive.
        if (!_ownerAccounts[idx].IsActive) _ownerAccounts[idx] = _ownerAccounts[idx] with { IsActive = true };
        return _ownerAccounts[idx];
    }

    public Task ReverseOwnerDrawAsync(Guid movementId, string? approvalPin,
        CancellationToken ct = default)
        => Run(() =>
        {
            RequireOwnerDrawApproval(approvalPin, out string p);
            // Only a row that is not yet reversed matches, so a second reversal of the same draw
            // fails here. An unknown id gets the same error.
            int idx = _ownerDraws.FindIndex(d => d.Row.Id == movementId && !d.Row.IsReversed);
            if (idx < 0) throw Err("Bu çekme kaydı iptal edilemez.", "Çekme zaten iptal edilmiş.", HttpStatusCode.UnprocessableEntity);
            OwnerDrawRowDto d = _ownerDraws[idx].Row;
            DateTimeOffset now = DateTimeOffset.Now;
            string user = CurrentUser().Name;
            // The reversal inflow goes to the session resolved from null, not to the session that
            // took the draw. It points back to the draw through d.Id.
            SessionFor(null).Movements.Add(new CashMovementDto(Guid.NewGuid(), CashMovementType.In, d.Amount,
                "OWNER_DRAW_REVERSAL_METHOD",
                user, now, CashMovementPurpose.OwnerDrawReversal, null, p,
                d.Id, d.AccountName, null));
            // Rows are replaced rather than edited in place because OwnerDrawRowDto is an
            // immutable record.
            _ownerDraws[idx] = new OwnerDrawRecord(d with { IsReversed = true, ReversedAt = now, ReversedByName = user });
        });

    public Task<OwnerDrawReportDto> GetOwnerDrawReportAsync(DateOnly from, DateOnly to,
        Guid? registerId, Guid? accountId, CancellationToken ct = default)
        => Run(() =>
        {
            // registerId is accepted but never used as a filter. Both dates are inclusive and are
            // compared against BusinessDate.
            List<OwnerDrawRowDto> rows = _ownerDraws.Select(d => d.Row)
                .Where(x => x.BusinessDate >= from && x.BusinessDate <= to
                    && (accountId is null || x.AccountId == accountId))
                .ToList();
            decimal brut = rows.Sum(x => x.Amount);
            // Reversed rows are still counted in the gross total and are only subtracted here. Net
            // is brut - iptal, so a 100 draw and a reversed 40 draw give gross 140, reversed 40,
            // net 100.
            decimal iptal = rows.Where(x => x.IsReversed).Sum(x => x.Amount);
            // Per-account totals use only rows that are not reversed, so they add up to the net
            // figure.
            var byAccount = rows.Where(x => !x.IsReversed)
                .GroupBy(x => x.AccountId)
                .Select(g => new OwnerDrawAccountTotalDto(g.Key, g.First().AccountName,
                    g.Sum(x => x.Amount)))
                .ToList();
            return new OwnerDrawReportDto(_settings.CurrencyCode, from, to, brut, iptal, brut - iptal,
                byAccount, rows);
        });

    public Task<IReadOnlyList<CashRegisterDto>> GetCashRegistersAsync(CancellationToken ct = default)
        => Run(() => (IReadOnlyList<CashRegisterDto>)_cashRegisters);

    public Task<IReadOnlyList<CashRegisterDto>> SaveCashRegisterAsync(Guid? id,
        CashRegisterRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.OpenShift, null, false);
            // Names are compared with ordinal case. On an update, the record being edited is
            // excluded, so saving it unchanged is allowed.
            if (_cashRegisters.Any(x => x.Name == r.Name && (id is null || x.Id != id)))
            {
                throw Err("Bu isimde bir kasa zaten var.", "Aynı kasa adı iki kez kullanılamaz.",
                    HttpStatusCode.UnprocessableEntity);
            }
            // DeviceName IGNORED.
            var saved = new CashRegisterDto(id ?? Guid.NewGuid(), r.Name, r.DeviceId,
                DeviceName: null, r.IsActive, r.SortOrder);
            // An id that is not found, including null, adds a new register under the new id rather
            // than failing.
            int idx = _cashRegisters.FindIndex(x => x.Id == id);
            if (idx >= 0) _cashRegisters[idx] = saved; else _cashRegisters.Add(saved);
            // A copy is returned so callers cannot change the stored list.
            return (IReadOnlyList<CashRegisterDto>)_cashRegisters.ToList();
        });

    public Task<IReadOnlyList<OwnerAccountDto>> GetOwnerAccountsAsync(
        CancellationToken ct = default)
        => Run(() => (IReadOnlyList<OwnerAccountDto>)_ownerAccounts);

    public Task<IReadOnlyList<OwnerAccountDto>> SaveOwnerAccountAsync(Guid? id,
        OwnerAccountRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            if (!_roles[CurrentUser().RoleId].Permissions.Contains(Permission.OwnerCash))
            {
                throw Err("Bu işlem için yetkiniz yok.", "Ortak çekimi yetkisi gerekli.",
                    HttpStatusCode.Forbidden);
            }
            // Account names must be unique using the same rules as register names.
            if (_ownerAccounts.Any(x => x.Name == r.Name && (id is null || x.Id != id)))
            {
                throw Err("Bu isimde bir hesap zaten var.", "Aynı hesap adı iki kez kullanılamaz.",
                    HttpStatusCode.UnprocessableEntity);
            }
            var saved = new OwnerAccountDto(id ?? Guid.NewGuid(), r.Name, r.Kind, r.IsActive);
            int idx = _ownerAccounts.FindIndex(x => x.Id == id);
            if (idx >= 0) _ownerAccounts[idx] = saved; else _ownerAccounts.Add(saved);
            return (IReadOnlyList<OwnerAccountDto>)_ownerAccounts.ToList();
        });

    private void RequireOwnerDrawApproval(string? pin, out string approverName)
    {
        // The permission check applies to the current user. The PIN then names the approver, whose
        // name is recorded on the movement.
        if (!_roles[CurrentUser().RoleId].Permissions.Contains(Permission.OwnerCash))
        {
            throw Err("Bu işlem için yetkiniz yok.", "Ortak çekimi yetkisi gerekli.",
                HttpStatusCode.Forbidden);
        }
        approverName = GetUser(Permission.OwnerCash, pin, true).Name;
    }

    private bool _cloudUpload
    {
        get => HasModule(LicensedModule.CloudBackup);
    }

    public int RecoveryKitsSent
    {
        get => _recoveryKitsSent;
        private set => _recoveryKitsSent = value;
    }

    private bool HasModule(LicensedModule module)
        => ymv.Modules.Any(m => m.Module == module);

    public Task<ConnectionsOverviewDto> GetConnectionsAsync(CancellationToken ct = default)
        => Run(al);

    private FiscalSettingsDto Fiscal()
    {
        // An explicit saved mode always wins. Otherwise a trial licence defaults to Simulated and
        // a full licence to Device.
        FiscalMode mode = _fiscalMode ?? (ymv.IsTrial
            ? FiscalMode.Training
            : FiscalMode.Device);
        return new FiscalSettingsDto(mode, _fiscalVendor,
            _fiscalLink, _fiscalPortName, 115200, _fiscalHost, _fiscalPort,
            _fiscalDepartments, false, new Dictionary<string, string>(_fiscalExtra, StringComparer.Ordinal),
            _fiscalMode is null ? PersonalSetup.CutoffPhaseDeferred : PersonalSetup.CutoffPhaseMature,
            _fiscalUpdatedAt,
            _fiscalMode is null ? null : PersonalSetup.CutoffPhaseNote(true),
            _fiscalVendors, Wrap(BuildFiscalStatus()), HasModule(LicensedModule.FiscalDevice), ymv.IsTrial, _fiscalCancelPolicy);
    }

    public TimeSpan FiscalStatusDelay
    {
        get => _fiscalStatusDelay;
        set => _fiscalStatusDelay = value;
    }

    public bool FiscalUnreachableStatus
    {
        get => _fiscalUnreachableStatus;
        set => _fiscalUnreachableStatus = value;
    }

    private FiscalStatusDto Wrap(FiscalStatusDto s)
    {
        // The unreachable override only applies when Device mode was saved explicitly, not when it
        // is only the default.
        if (FiscalUnreachableStatus && _fiscalMode == FiscalMode.Device)
        {
            return s with
            {
                Health = FiscalHealthStatus.Unavailable,
                Description = "Yapılandırılmış ÖKC'ye ulaşılamıyor (demo: KFDemo0000001)",
                ConnectionState = ConnectionStates.PersistentFailure,
            };
        }
        return s;
    }

    public async Task<FiscalSettingsDto> GetFiscalSettingsAsync(CancellationToken ct = default)
    {
        // The optional delay simulates a slow status call. GetFiscalSettingsQuickAsync skips it.
        if (FiscalStatusDelay > TimeSpan.Zero)
        {
            await Task.Delay(FiscalStatusDelay, ct);
        }

        return await Run(() => Fiscal());
    }

    public Task<FiscalSettingsDto> GetFiscalSettingsQuickAsync(CancellationToken ct = default)
        => Run(() => Fiscal());

    public Task<FiscalSettingsDto> SaveFiscalSettingsAsync(UpdateFiscalSettingsRequest r,
        string? approvalPin, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.OpenShift, approvalPin, true);
            // NoDevice mode needs an explicit acknowledgement, because the message warns that this
            // mode produces no closing document.
            if (r.Mode == FiscalMode.NoDevice && !r.AcknowledgeNoDeviceWarning)
            {
                throw Err(FiscalSettingsErrorTitle,
                    "Cihazsız modda kapanış belgesi yoktur; GİB açığı doğar — bilinçli onay zorunlu",
                    HttpStatusCode.BadRequest);
            }

            // Vendor, link and port are validated only in Device mode. Other modes store whatever
            // values were sent.
            if (r.Mode == FiscalMode.Device)
            {
                FiscalVendorOptionDto seçili = _fiscalVendors
                    .FirstOrDefault(x => x.Vendor == r.Vendor)
                    ?? throw Err(FiscalSettingsErrorTitle, "Bilinmeyen değer",
                        HttpStatusCode.BadRequest);
                if (!seçili.Supported)
                {
                    throw Err(FiscalSettingsErrorTitle, seçili.SupportText,
                        HttpStatusCode.BadRequest);
                }

                // A network link needs a host, and serial or USB CDC links need a port name. Other
                // combinations are not checked.
                if (r.Link == FiscalLink.Tcp && string.IsNullOrWhiteSpace(r.Host))
                {
                    throw Err(FiscalSettingsErrorTitle, "Host boş bırakılamaz",
                        HttpStatusCode.BadRequest);
                }

                if (r.Link is FiscalLink.Serial or FiscalLink.UsbCom
                    && string.IsNullOrWhiteSpace(r.PortName))
                {
                    throw Err(FiscalSettingsErrorTitle, "Seri/USB hattı için port gerekli",
                        HttpStatusCode.BadRequest);
                }
            }

            _fiscalMode = r.Mode;
            _fiscalVendor = r.Vendor;
            _fiscalLink = r.Link;
            _fiscalHost = r.Host;
            _fiscalPort = r.Port;
            _fiscalPortName = r.PortName;
            // An empty Departments list keeps the current departments instead of clearing them. A
            // non-empty list replaces them whole.
            if (r.Departments.Count > 0)
            {
                _fiscalDepartments = r.Departments
                    .ToList(); // bugünlük tam istemci değiştirmesi; asla kısmi birleşim
            }
            // A null CancelPolicy keeps the stored policy.
            if (r.CancelPolicy is not null)
            {
                _fiscalCancelPolicy = r.CancelPolicy;
            }
            // Keep a copy of the old extras so keys not sent back this time can be carried over
            // below.
            Dictionary<string, string> archived = new(_fiscalExtra, StringComparer.Ordinal);
            // Entries whose key or value is blank or whitespace are dropped, and both parts are
            // trimmed. Two keys that trim to the same text make ToDictionary throw.
            _fiscalExtra = r.Extra
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                .ToDictionary(kv => kv.Key.Trim(), kv => kv.Value.Trim(), StringComparer.Ordinal);
            // An old key returns only if the request neither sent it nor lists it in
            // ManagedExtraKeys. A managed key left out of Extra is therefore dropped, while an
            // unmanaged one survives. A null ManagedExtraKeys counts as empty.
            foreach (var kv in archived) // arşiv — panele dönen anahtarlara karışmaz
            {
                string key = kv.Key;
                string value = kv.Value;
                if (!_fiscalExtra.ContainsKey(key) && !(r.ManagedExtraKeys ?? [])
                        .Contains(key))
                {
                    _fiscalExtra[key] = value;
                }
            }

            _fiscalUpdatedAt = DateTimeOffset.Now;
            // Saving resets the test scenario, so TestFiscalAsync falls back to its default
            // failure branch until the scenario is set again.
            FiscalScenario = DemoFiscalScenario.None;
            return Fiscal();
        });

    public List<FiscalDiscoveredDeviceDto> DiscoverableFiscalDevices => _discoverableFiscalDevices;

    public Task<IReadOnlyList<FiscalDiscoveredDeviceDto>>
        DiscoverFiscalAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<FiscalDiscoveredDeviceDto>>(DiscoverableFiscalDevices
            .ToList());

    public Task<FiscalTestResultDto> TestFiscalAsync(CancellationToken ct = default)
        => Run(() => FiscalScenario switch
        {
            DemoFiscalScenario.Success => new FiscalTestResultDto(true, "Bağlantı sağlandı (demo)",
                Wrap(BuildFiscalStatus() with { Health = FiscalHealthStatus.Healthy,
                    Description = "Bağlantı sağlandı (demo)" })),
            DemoFiscalScenario.Failure => new FiscalTestResultDto(false, "Cihaz yanıt vermiyor (demo: bağlantı reddedildi)",
                Wrap(BuildFiscalStatus() with { Health = FiscalHealthStatus.Unavailable,
                    Description = "Cihaz yanıt vermiyor (demo: bağlantı reddedildi)" })),
            _ => new FiscalTestResultDto(false, "Cihaz yanıt vermiyor (demo)",
                BuildFiscalStatus() with { Health = FiscalHealthStatus.Unavailable,
                    Description = "Cihaz yanıt vermiyor (demo)" }),
        });
#if false // written against another FiscalTestResultDto/FiscalStatusDto; the test above answers with the real records
        => Run(() => FiscalScenario switch
        {
            DemoFiscalScenario.Success => new FiscalTestResultDto(true,
                Wrap(new FiscalStatusDto(FiscalHealthStatus.Healthy, FiscalMode.Device,
                    FiscalDeviceModel, "Bağlantı sağlandı (demo)"))),
            DemoFiscalScenario.Failure => new FiscalTestResultDto(false,
                Wrap(new FiscalStatusDto(FiscalHealthStatus.Unavailable,
                    FiscalMode.Device, FiscalDeviceModel,
                    "Cihaz yanıt vermiyor (demo: bağlantı reddedildi)"))),
            _ => new FiscalTestResultDto(false,
                new FiscalStatusDto(FiscalHealthStatus.Unavailable,
                    FiscalMode.Device, "—", "Cihaz yanıt vermiyor (demo)")),
        });
#endif

    public List<FiscalPendingSaleDto> DemoPendingSales => _demoPendingSales;
    public Task<FiscalPendingSalesDto> GetFiscalPendingSalesAsync(CancellationToken ct = default)
    => Run(() =>
    {
        // Pending sales are listed in the order they were added; the demo device always answers.
        List<FiscalPendingSaleDto> list = DemoPendingSales
            .ToList();
        return new FiscalPendingSalesDto(true, true, string.Empty, list);
    });

    public Task<FiscalPortsDto> GetFiscalPortsAsync(CancellationToken ct = default)
        => Run(() => new FiscalPortsDto(["COM3", "COM5", "COM1"]));
#if false // written against another FiscalPortsDto (port options with labels); the demo's ports are listed above
        => Run(() => new FiscalPortsDto(new List<FiscalPortOptionDto>
        {
            new FiscalPortOptionDto("COM3", "COM3 (KFDEMO000001)",
                "Olası ÖKC portu (USB/VID doğrulandı)", KnownDevice: true,
                VendorLabel: "Beko", IsPrimaryCandidate: true),
            new FiscalPortOptionDto("COM5", "COM5 (KFDEMO000002)",
                "Olası ÖKC portu (USB/VID listede)", KnownDevice: false,
                VendorLabel: "Profilo", IsPrimaryCandidate: false),
            new FiscalPortOptionDto("COM1", "COM1", null, KnownDevice: false),
        }, "Demo: cihaz tarafından onaylanmış iki aday port ve seçim için bir yedek port döndürülüyor."));
#endif
}
