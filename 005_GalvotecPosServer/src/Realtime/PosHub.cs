using Galvotec.Pos.Server.Security;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Realtime;

/// <summary>
/// SignalR merkezi. Tek amaç: bağlı istemcilere gerçek zamanlı olay iletmek.
/// Olaylar kullanıcı ('user:{id}'), cihaz ('device:{id}'), mutfak istasyonu
/// ('kitchen:{istasyon}') ve izin ('perm:{Permission}') odalarına yönlendirilir.
/// </summary>
[Authorize]
public sealed class PosHub : Hub<IPosHubClient>
{
    /// <summary>Tüm mutfak istasyonlarını okuyan (kitchen_station=NULL) istemciler için jokerli oda.</summary>
    public const string AllKitchens = "*";

    /// <summary>Gelen arama olaylarını alan masa istemcilerinin odası.</summary>
    public const string CallerIdGroup = "callerid:desk";

    private readonly ServerLicense _license;
    private readonly HubConnectionRegistry _registry;
    /// <summary>
    /// When no scope factory is given, desk checks always report false.
    /// </summary>
    private readonly IServiceScopeFactory? _scopes;
    public PosHub(
        ServerLicense license,
        HubConnectionRegistry registry,
        IServiceScopeFactory? scopes = null)
    {
        _license = license;
        _registry = registry;
        _scopes = scopes;
    }
    /// <summary>Mutfak istasyonu odası; istasyon boşsa joker odaya düşer.</summary>
    public static string KitchenGroup(string? station) => "kitchen:" + (string.IsNullOrWhiteSpace(station) ? AllKitchens : station.Trim());

    /// <summary>Kullanıcı başına oda — çoklu cihaz otomatik (hepsi aynı gruba girer).</summary>
    public static string UserGroup(Guid userId) => "user:" + userId.ToString("N");

    /// <summary>
    /// Group names use the "N" format, so the same Guid always maps to the same 32-digit room name.
    /// </summary>
    public static string DeviceGroup(Guid deviceId) => "device:" + deviceId.ToString("N");

    /// <summary>İzin odası — 'perm:{Permission}'.</summary>
    public static string PermissionGroup(Permission permission) => "perm:" + permission;
    /// <summary>
    /// Permissions whose holders can be addressed through a permission room.
    /// </summary>
    private static readonly Permission[] TargetedPermissions =
    {
        Permission.ManageUsers,
        Permission.ViewReports,
        Permission.ManageSettings,
        Permission.ApplyDiscount,
        Permission.ManageCustomers,
        Permission.StockManage,
        Permission.ManageMenu
    };
    private async Task<bool> IsDeskAsync(Guid deviceId)
    {
        if (_scopes is null)
        {
            return false;
        }
        // A fresh scope is used because the hub itself does not hold a PosDbContext.
        using var scope = _scopes.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        return await ctx.Devices.AsNoTracking()
            .AnyAsync(d => d.Id == deviceId && d.Kind == DeviceKind.Desktop);
    }

    /// <summary>
    /// Bağlantı kendi kullanıcı ve cihaz odasına, sahip olduğu hedefli izinlerin odalarına ve
    /// masa cihazıysa arama odasına girer.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        var user = Context.User!;
        var deviceId = user.GetDeviceId();
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(user.GetUserId()));
        await Groups.AddToGroupAsync(Context.ConnectionId, DeviceGroup(deviceId));
        foreach (var permission in TargetedPermissions)
        {
            if (user.HasPermission(permission))
                await Groups.AddToGroupAsync(Context.ConnectionId, PermissionGroup(permission));
        }
        if (await IsDeskAsync(deviceId))
            await Groups.AddToGroupAsync(Context.ConnectionId, CallerIdGroup);
        await base.OnConnectedAsync();
    }

    /// <summary>
    /// Registry entries are dropped on every disconnect so later aborts and counts skip dead
    /// connections.
    /// </summary>
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _registry.Remove(Context);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Mutfak ekranı bir istasyonun odasına girer.
    /// Gerekenler: KitchenDisplay izni ve lisansta KitchenDisplay modülü.
    /// Boş istasyon adı joker "*" odasına girer ve tüm istasyonları okur.
    /// </summary>
    public async Task JoinKitchenStation(string? station)
    {
        (string Code, string Message)? reject;
        // İstasyon adı üst sınırlanır (kitchen_station max 40);
        // geçersiz ad sessizce kırpılmak yerine açıkça reddedilir.
        if (station is { Length: > 40 })
        {
            // The 40-character limit matches the kitchen_station column, so a longer name is
            // refused before any group is joined.
            reject = ("validation_failed", "İstasyon adı geçersiz.");
        }
        else if (Context.User is null || !Context.User.HasPermission(Permission.KitchenDisplay))
        {
            reject = ("kitchen_permission_required", DomainMessages.Get("kitchen_permission_required"));
        }
        else if (!_license.Has(LicenseModule.KitchenDisplay))
        {
            reject = ("license_module_disabled", ModuleCatalog.DisplayName(LicenseModule.KitchenDisplay) + " modülü lisansınızda açık değil.");
        }
        else
        {
            reject = null;
        }
        if (reject is { } r)
        {
            // The station echoed back is cut to 40 characters so an oversized input is not sent
            // back in full.
            var rejected = new KitchenStationRejectedEvent(
                Station: station is { Length: > 40 } ? station[..40] : station,
                Code: r.Code,
                Message: r.Message,
                At: DateTimeOffset.UtcNow);
            // Ret önce olay olarak çağırana bildirilir; ardından
            // HubException fırlatılır.
            try
            {
                // Sending the event first lets clients show the code and message even if they do
                // not inspect the exception.
                await Clients.Caller.KitchenStationRejected(rejected);
            }
            catch
            {
                // Bağlantı kapanmışsa gönderim başarısız olabilir —
                // ret yine de istemciye HubException olarak ulaşır.
            }
            // Throwing stops the join; the group add below runs only when there is no rejection.
            throw new HubException($"{r.Code}: {r.Message}");
        }
        // A null or blank station joins the wildcard room, the same one every ticket is also sent
        // to.
        await Groups.AddToGroupAsync(Context.ConnectionId, KitchenGroup(station));
    }

    public Task LeaveKitchenStation(string? station)
    {
        // The name is normalised the same way as on join, so " grill " leaves "kitchen:grill".
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, KitchenGroup(station));
    }
}
