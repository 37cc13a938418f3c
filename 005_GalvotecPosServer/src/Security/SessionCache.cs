using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Zřízenec, kterého admin koncem směny zneplatní, nesmí déle než <see cref="SessionCacheDuration"/> projít přes
/// middleware s cachovaným pohledem "ještě je aktivní". Při invalidaci se tokeny skutečně nemění, tu práci dělá
/// aktivní=false v DB; cache dostane expirační token, aby se další dotaz šel na DB už správně.
/// </summary>
public sealed class SessionCache
{
    /// <summary>
    /// An entry lives at most 15 seconds, so a deactivated user or device still passes for up to
    /// that long unless InvalidateAll runs.
    /// </summary>
    private static readonly TimeSpan SessionCacheDuration = TimeSpan.FromSeconds(15);

    private readonly IMemoryCache cache;

    /// <summary>
    /// Replaced on every InvalidateAll; entries created before the swap hold the old token and
    /// expire when it is cancelled.
    /// </summary>
    private CancellationTokenSource invalidator = new();

    public SessionCache(IMemoryCache cache) => this.cache = cache;

    public async Task<SessionInfo?> GetAsync(PosDbContext db, Guid userId, Guid deviceId, CancellationToken ct, bool deviceSession = false)
    {
        // The trailing 0 or 1 keeps a device session and a user session with the same ids from
        // sharing one entry.
        string key = $"session:{userId}:{deviceId}:{(deviceSession ? 1 : 0)}";
        if (deviceSession)
        {
            return await LoadDeviceSessionAsync(db, key, deviceId, ct);
        }

        if (cache.TryGetValue(key, out SessionInfo? cached))
        {
            return cached;
        }

        (User? user, bool deviceActive) = await ReadRetry.RunAsync(db, async ct =>
        {
            User? u = await db.Users.AsNoTracking().Include(x => x.Role).FirstOrDefaultAsync(x => x.Id == userId, ct);
            bool d = await db.Devices.AsNoTracking().AnyAsync(x => x.Id == deviceId && x.IsActive, ct);
            return (u, d);
        }, ct);

        // A missing user or one without a role is cached as null too, so repeated requests for it
        // skip the database until expiry.
        SessionInfo? info = user?.Role is null ? null : new SessionInfo(
            user.Id, user.Name, user.IsActive, user.SecurityStamp,
            user.RoleId, user.Role.Name,
            JwtTokenService.PermissionVersion(user.Role), user.Role.Permissions, user.Role.Limits,
            deviceActive);

        MemoryCacheEntryOptions options = new()
        {
            AbsoluteExpirationRelativeToNow = SessionCacheDuration,
            Size = 1,
        };
        // Ties the entry to the current invalidator so InvalidateAll can drop every entry at once.
        options.AddExpirationToken(new CancellationChangeToken(invalidator.Token));
        cache.Set(key, info, options);
        return info;
    }

    private async Task<SessionInfo?> LoadDeviceSessionAsync(PosDbContext db, string key, Guid deviceId, CancellationToken ct)
    {
        if (cache.TryGetValue(key, out SessionInfo? cached))
        {
            return cached;
        }

        Device? device = await ReadRetry.RunAsync(db, async ct =>
            await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == deviceId, ct), ct);
        // Only kitchen display devices get a session (AuthService.DeviceSessionAsync); any other
        // kind, or an unknown id, yields null and the middleware rejects the request. Stamp,
        // permission version and permission are the ones JwtTokenService.CreateDeviceSession signs.
        SessionInfo? info = device is null || device.Kind != DeviceKind.KitchenDisplay ? null : new SessionInfo(
            device.Id, device.Name, device.IsActive, device.SessionStamp ?? JwtTokenService.DeviceSessionStamp, Guid.Empty,
            JwtTokenService.DeviceSessionRole, JwtTokenService.DeviceSessionPermissionVersion,
            new HashSet<Permission> { Permission.KitchenDisplay },
            RoleLimits.Unlimited,
            device.IsActive);

        MemoryCacheEntryOptions options = new()
        {
            AbsoluteExpirationRelativeToNow = SessionCacheDuration,
            Size = 1,
        };
        options.AddExpirationToken(new CancellationChangeToken(invalidator.Token));
        cache.Set(key, info, options);
        return info;
    }

    /// <summary>Zahodí z cache relaci scannerového zařízení, aby se příští dotaz načetl z DB.</summary>
    public void InvalidateDeviceSession(Guid deviceId) => cache.Remove($"session:{deviceId}:{deviceId}:1");

    /// <summary>
    /// Exchange first, then cancel, so new entries attach to the fresh source and are not expired
    /// by the cancel.
    /// </summary>
    public void InvalidateAll()
    {
        CancellationTokenSource previous = Interlocked.Exchange(ref invalidator, new CancellationTokenSource());
        previous.Cancel();
        previous.Dispose();
    }
}
