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
// DeviceDto carries the contract's device kind; the listed devices are the server's kinds, cast as the server maps them.
using DeviceKind = Galvotec.Pos.Contracts.DeviceKind;
using DeviceDtoKind = Galvotec.Pos.Contracts.Auth.DeviceKind;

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
        // Reset runs before any new data is written, so everything below builds on a cleared store
        // rather than merging with what was there before.
        Reset();
        // Values the request leaves out keep the current settings.
        _settings = new SettingsDto(r.RestaurantName.Trim(), r.CurrencyCode?.ToUpperInvariant() ?? _settings.CurrencyCode,
            r.ServiceChargePercent is > 0, r.ServiceChargePercent ?? _settings.DefaultServiceChargePercent,
            r.BusinessDayStartHour ?? _settings.BusinessDayStartHour, _settings.RequireOpenCashSessionForPayment,
            r.RegisterName ?? _settings.DefaultRegisterName, _settings.ReceiptHeader, r.ReceiptFooter ?? _settings.ReceiptFooter,
            _settings.PinMaxAgeDays, _settings.ApprovalRequiredPermissions, _settings.ClosingTime, _settings.StockAdjustNeedsApproval);
        _branchProfile = _branchProfile with { BranchName = r.BranchName ?? r.RestaurantName.Trim() };
        // A rate already held is not added twice.
        foreach (var rate in r.TaxRatePercents ?? [])
            if (_taxRates.Values.All(t => t.RatePercent != rate)) AddTax($"%{rate:0.##}", rate);
        // The owner signs in with the role that holds every setting.
        var ownerRole = _roles.Values.First(role => role.Permissions.Contains(Permission.ManageSettings));
        AddEmployee(r.AdminName.Trim(), r.AdminPin, ownerRole.Id);
        if (!string.IsNullOrEmpty(r.BackupPassphrase)) SetDemoBackupPassphrase(r.BackupPassphrase);
        // Clearing the fresh-server flag comes last, so if any step above throws, the demo still
        // acts as if it had never been set up.
        _reset = false;
        _lastSetup = r;
    });

    /// <summary>A fresh setup starts without the sample orders, staff, cash and day history.</summary>
    private void Reset()
    {
        _orders.Clear();
        _users.Clear();
        _pinFailures.Clear();
        _tokenUsers.Clear();
        _activeCashSession = null;
        _closedSessions.Clear();
        _leftInDrawerBySession.Clear();
        _businessDays.Clear();
    }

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
            new DeviceDto(DemoDeviceId, "Demo Kasa", (DeviceDtoKind)DeviceKind.Desktop, DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now, true, false),
            new DeviceDto(Guid.NewGuid(), "Mutfak Monitörü", (DeviceDtoKind)DeviceKind.KitchenDisplay, DateTimeOffset.Now.AddDays(-12), DateTimeOffset.Now.AddMinutes(-3), true, false),
            new DeviceDto(Guid.NewGuid(), "Garson Telefonu", (DeviceDtoKind)DeviceKind.WaiterHandheld, DateTimeOffset.Now.AddDays(-12), DateTimeOffset.Now.AddMinutes(-1), true, false),
            new DeviceDto(Guid.NewGuid(), "Eski Kasa (Kapalı)", (DeviceDtoKind)DeviceKind.Desktop, DateTimeOffset.Now.AddDays(-200), DateTimeOffset.Now.AddDays(-90), false, true)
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
