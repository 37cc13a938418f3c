using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing;
using Microsoft.Win32;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Internet/sunucu olmadan çalışan in-memory IPosApi.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private bool _reset;
    private bool _setupFromRemoteMachine;
    private SetupRequest? _lastSetup;

    /// <summary>Test: sunucu hiç kurulmamış gibi davran.</summary>
    public void SimulateFreshServer() { lock (_gate) { _reset = true; } }
    /// <summary>Test: kilitlenmiş kasiyer gibi davran (§3.2).</summary>
    public void SimulateLockedUser(string name) { lock (_gate) { foreach (var u in _users.Values.Where(u => u.Name == name)) { _failures[u.Id] = 5; } } }

    /// <summary>Bilgisayar paylaşılan bir kasadaki başka kişi tarafından kurulmuş gibi görünsün mü?</summary>
    public bool SetupFromRemoteMachine { get => _setupFromRemoteMachine; set => _setupFromRemoteMachine = value; }
    public SetupRequest? LastSetup { get => _lastSetup; private set => _lastSetup = value; }

    public Task SetupAsync(SetupRequest r, CancellationToken ct = default) => WriteAsync(() =>
    {
        // Sihirbazdaki adım adım kurulum (§5.11.6 / §5.12.1) — demo da bunu taklit et.
        PermissionCatalog.Ensure(r.StoreName);
        // Reset runs before any new data is written, so everything below builds on a cleared store
        // rather than merging with what was there before.
        Reset();
        var now = DateTimeOffset.Now;
        var tenant = new TenantDto(DemoTenantId, r.StoreName, r.BusinessKind ?? BusinessKind.Hizmet, r.SubscriptionActive, now, null);
        // The branch keeps the id from the request when one is given, otherwise the current branch
        // id, so a re-run of setup without a BranchId keeps the same branch id.
        var branch = new Galvotec.Pos.Contracts.Auth.BranchDto(r.BranchId ?? _branch.Id, r.StoreName, r.BranchCode, r.Address, r.Phone, null, r.AllowNegativeStock, r.ReceiptHeader, r.ReceiptFooter, r.FiscalCancelPolicy, now);
        _branch = branch;
        _tenants.Clear();
        _tenants[tenant.Id] = tenant;
        _branches.Clear();
        _branches[branch.Id] = branch;
        _serverEmail = r.OwnerEmail;
        _serverPhone = r.OwnerPhone;
        _cashRegisters.Clear();
        _ownerAccounts.Clear();
        _ownerAccounts["ana-kasa"] = new OwnerAccountDto(branch.Id, "ana-kasa", "Ana Kasa", OwnerAccountSource.NakitKasa);
        _cashCounts.Clear();
        _cashCountDifferences.Clear();
        _cashReports.Clear();
        _cashMovements.Clear();
        // The realtime channel is told to replace its state only after the tenant and branch maps
        // hold just the new pair, so listeners see the tenant and branch built above.
        _realtime.PublishReplace(tenant, branch);
        UpsertUser(new UserDto(r.OwnerUserId, r.OwnerFullName, r.OwnerUsername, RoleDefaults.RoleNames[ManagerRole], ManagerRole, r.OwnerPin, true, RoleDefaults.DefaultsFor(ManagerRole)));
        UpsertDemoUsers(r.SetupRoleCodes);
        UpsertPayment(new PaymentMethodDto(Guid.NewGuid(), "Nakit", (int)PaymentKind.Cash, 1, true, true));
        UpsertPayment(new PaymentMethodDto(Guid.NewGuid(), "Kredi Kartı", (int)PaymentKind.BankCard, 2, true, true));
        UpsertPayment(new PaymentMethodDto(Guid.NewGuid(), "Veresiye", (int)PaymentKind.Veresiye, 3, true, true));
        // Pavo is added as a fourth payment method with the BankCard kind, after Cash, Card and
        // Veresiye, which take orders 1 to 3.
        if (r.PavoEnabled) { UpsertPayment(new PaymentMethodDto(Guid.NewGuid(), "Pavo", (int)PaymentKind.BankCard, 4, true, true)); }
        _setup = new BranchSetupDto(true, r.StoreName, r.BusinessKind);
        _connections = new ConnectionsSettingsDto { DataDirectory = r.DataDirectory };
        // When the request carries no Bar settings, the previous Bar value in _business is kept
        // instead of being cleared.
        _business = new BusinessSettingsDto { SoundDebugLoggingEnabled = r.SoundDebugLoggingEnabled, ReceiptExtraCopy = r.ReceiptExtraCopy, ReceiptExtraCopyPrinterName = r.ReceiptExtraCopyPrinterName, TableOccupancyMode = r.TableOccupancyMode, KdsSeparation = r.KdsSeparation, KdsSeparationScope = r.KdsSeparationScope, AllowZeroPriceNoStockOrder = r.AllowZeroPriceNoStockOrder, ServiceFeePercent = r.ServiceFeePercent, ServiceFeeTaxRateId = r.ServiceFeeTaxRateId, ServiceFeeAllowInventoryProducts = r.ServiceFeeAllowInventoryProducts, ServiceFeeInventoryProductIds = r.ServiceFeeInventoryProductIds ?? [], Bar = r.Bar is null ? _business.Bar : new BarSettingsDto(r.Bar.Enabled, r.Bar.Name, r.Bar.KitchenId, r.Bar.PrinterName), DesktopCloseBankEnabled = r.DesktopCloseBankEnabled, DesktopReceiptAutoPrint = r.DesktopReceiptAutoPrint, DesktopAutoCloseEnabled = r.DesktopAutoCloseEnabled, DesktopAutoCloseTime = r.DesktopAutoCloseTime };
        _printing = new PrintingSettingsDto { ReceiptPrinterName = r.ReceiptPrinterName, KitchenPrinterName = r.KitchenPrinterName! };
        if (r.Licensing is not null) { _licensing = new LicensingSettingsDto { ApiBaseUrl = r.Licensing.BaseUrl, LicenseKey = r.Licensing.LicenseKey, FiscalBrand = r.Licensing.FiscalBrand }; }
        // Clearing the fresh-server flag comes last, so if any step above throws, the demo still
        // acts as if it had never been set up.
        _reset = false;
        _lastSetup = r;
    });

    // ---------- demo'ya özel metodlar ---------- //

    public Task<UserDto?> UnlockUserAsync(Guid userId, CancellationToken ct = default) =>
        WriteAsync(() =>
        {
            RequirePermission(Permission.ManageUsers);
            // An unknown user id gives NotFound. The permission check above runs first, so a
            // caller without UsersManage gets that error even for an unknown id.
            if (!_users.TryGetValue(userId, out var user)) { throw new ApiException("Kullanıcı bulunamadı.", HttpStatusCode.NotFound); }
            // Unlocking removes the user's failure count completely rather than lowering it. An id
            // with no recorded failures is still accepted.
            _failures.Remove(user.Id);
            return ToDto(user);
        });

    // ---------- cihazlar (gerçek cihaz yönetimi için sahte"yerine geçişi) ----------- //

    private Dictionary<Guid, DeviceDto> _devices;

    /// <summary>
    /// The device list is built on first use and kept afterwards, so renames and deactivations last
    /// for the life of this instance. Only the first entry keeps a fixed id (DemoDeviceId); the
    /// other ids are new each time the list is built.
    /// </summary>
    private Dictionary<Guid, DeviceDto> Devices()
    {
        return _devices ??= new[]
        {
            new DeviceDto(DemoDeviceId, "Demo Kasa", DeviceKind.PosTerminal, DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now, true, false),
            new DeviceDto(Guid.NewGuid(), "Mutfak Monitörü", DeviceKind.KitchenDisplay, DateTimeOffset.Now.AddDays(-12), DateTimeOffset.Now.AddMinutes(-3), true, false),
            new DeviceDto(Guid.NewGuid(), "Garson Telefonu", DeviceKind.WaiterClient, DateTimeOffset.Now.AddDays(-12), DateTimeOffset.Now.AddMinutes(-1), true, false),
            new DeviceDto(Guid.NewGuid(), "Eski Kasa (Kapalı)", DeviceKind.PosTerminal, DateTimeOffset.Now.AddDays(-200), DateTimeOffset.Now.AddDays(-90), false, true)
        }.ToDictionary(d => d.Id);
    }

    public Task<DeviceDto> UpdateDeviceAsync(Guid deviceId, UpdateDeviceRequest r, CancellationToken ct = default) => WriteAsync(() =>
    {
        RequirePermission(Permission.ManageSettings);
        Q();
        if (!Devices().TryGetValue(deviceId, out var d)) { throw new ApiException("Cihaz bulunamadı.", HttpStatusCode.NotFound); }
        // This is true only on a change from active to inactive. Saving an already inactive
        // device, or turning one back on, sends no event.
        var deactivated = d.IsActive && !r.IsActive;
        // The name is stored trimmed, so a name with only outer spaces is saved without them.
        d = d with { Name = r.Name.Trim(), IsActive = r.IsActive };
        Devices()[d.Id] = d;
        // The send is skipped when _realtime is null, and TrySend is used, so the update still
        // returns even if no event is sent.
        if (deactivated) { _realtime?.TrySend(new DeviceDeactivatedEvent(d.Id, DateTimeOffset.Now)); }
        return d;
    });
}
