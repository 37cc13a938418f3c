/*
 * Maps the administration routes for users, roles, the permission list and settings. Users and
 * roles are read and written directly through PosDbContext. Each write builds an operation
 * context, checks the permission it needs, calls entity methods and saves. User and role updates
 * and PIN resets then clear the whole SessionCache. Role and settings updates merge the requested
 * permissions through LegacyPermissions.KeepUnseen, so permissions hidden from the calling client
 * are kept. Settings writes clear SettingsCache and the menu cache after saving, and
 * TemporaryPinAsync supplies a random PIN when a reset names none.
 */
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class ManagementEndpoints
{
    public static void MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        // The whole users group requires ManageUsers, and the write routes also check it again on
        // their operation context.
        var group = app.MapGroup("/api/v1/users").WithTags("Kullanıcı")
            .AddEndpointFilter<ValidationFilter>().RequirePermission(Permission.ManageUsers).RequireManageForWrites();

        group.MapGet("/", async (PosDbContext db, TimeProvider time, CancellationToken ct) =>
        {
            // The Role is included so each DTO can carry it, and ToDto receives the current UTC
            // time from TimeProvider.
            var users = await db.Users.AsNoTracking().Include(u => u.Role).OrderBy(u => u.Name).ToListAsync(ct);
            return users.Select(u => u.ToDto(time.GetUtcNow())).ToList();
        });

        group.MapPost("/", async (CreateUserRequest r, PosDbContext db, OpContextFactory f, AuthService auth, TimeProvider time, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("user.create", ct: ct);
            ctx.Require(Permission.ManageUsers);
            // The role must exist before the user is built, so a bad RoleId gives a not-found
            // error instead of a failed save.
            if (!await db.Roles.AnyAsync(x => x.Id == r.RoleId, ct)) throw new NotFoundException("Rol", r.RoleId);
            // Passing null excludes no user from the uniqueness check, since the new account has
            // no id yet.
            await auth.EnsurePinUniqueAsync(r.Pin, null, ct);

            var u = new User(r.Name, r.Pin, r.RoleId, ctx.Now);
            db.Users.Add(u);
            await db.SaveChangesAsync(ct);
            // The Role reference is loaded after saving so the returned DTO includes the role.
            await db.Entry(u).Reference(x => x.Role).LoadAsync(ct);
            return Results.Created($"{"/api/v1/users"}/{u.Id}", u.ToDto(time.GetUtcNow()));
        });

        group.MapPut("/{id:guid}", async (Guid id, UpdateUserRequest r, PosDbContext db, OpContextFactory f, SessionCache sessions, TimeProvider time, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("user.update", ct: ct);
            ctx.Require(Permission.ManageUsers);
            var u = await db.Users.Include(x => x.Role).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Kullanıcı", id);
            if (!await db.Roles.AnyAsync(x => x.Id == r.RoleId, ct)) throw new NotFoundException("Rol", r.RoleId);
            // A caller can't deactivate their own account or change their own role through this
            // route, even though they hold ManageUsers.
            if (u.Id == ctx.UserId && (!r.IsActive || r.RoleId != u.RoleId))
                // Tezgâhta (istemci oturumu) kendi yetkinin elinden alınmasını da engeller.
                throw new DomainException("permission_denied", PermissionNames.DisplayName(Permission.ManageUsers));

            // Name and role are applied on every update, even when they are unchanged.
            u.Rename(r.Name);
            u.ChangeRole(r.RoleId);
            // Activate runs only when the user is currently inactive, while a request for inactive
            // always calls Deactivate.
            if (r.IsActive && !u.IsActive) u.Activate();
            else if (!r.IsActive) u.Deactivate();

            await db.SaveChangesAsync(ct);
            // Every cached session is dropped, not just this user's, so no cached session keeps
            // the old role or status.
            sessions.InvalidateAll();
            await db.Entry(u).Reference(x => x.Role).LoadAsync(ct);
            return u.ToDto(time.GetUtcNow());
        });

        group.MapPost("/{id:guid}/reset-pin", async (Guid id, ResetPinRequest r, PosDbContext db, OpContextFactory f, AuthService auth, SessionCache sessions, TimeProvider time, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("user.reset-pin", ct: ct);
            ctx.Require(Permission.ManageUsers);
            var u = await db.Users.Include(x => x.Role).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Kullanıcı", id);

            // Geçici PIN üretiminde unique üzerinde birkaç deneme yapılır.
            var temporary = string.IsNullOrEmpty(r.NewPin);
            // A missing or empty NewPin means a generated PIN. A supplied PIN is checked for
            // uniqueness with this user's own id excluded.
            var pin = temporary ? await TemporaryPinAsync(auth, u.Id, ct) : r.NewPin!;
            if (!temporary) await auth.EnsurePinUniqueAsync(pin, u.Id, ct);

            u.ResetPin(pin, ctx.Now);
            // The security event is added before SaveChanges, so it is stored in the same save as
            // the new PIN, and it records the name and whether the PIN was generated.
            db.AddSecurityEvent("user.pin-reset", "User", u.Id.ToString(), new { u.Name, temporary });
            await db.SaveChangesAsync(ct);
            sessions.InvalidateAll();
            // The PIN is returned only when it was generated here; a PIN the caller chose is never
            // echoed back.
            return new ResetPinResponse(u.ToDto(time.GetUtcNow()), temporary ? pin : null);
        });

        group.MapPost("/{id:guid}/unlock", async (Guid id, PosDbContext db, OpContextFactory f, TimeProvider time, CancellationToken ct) =>
        {
            (await f.CreateAsync("user.unlock", ct: ct)).Require(Permission.ManageUsers);
            var u = await db.Users.Include(x => x.Role).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Kullanıcı", id);
            // The user is loaded with its Role so the returned DTO includes it.
            u.Unlock();
            await db.SaveChangesAsync(ct);
            return u.ToDto(time.GetUtcNow());
        });

        // Roles form a separate group that has no ManageUsers requirement at group level; only the
        // create and update routes add it.
        var roles = app.MapGroup("/api/v1/roles").WithTags("Kullanıcı")
            .AddEndpointFilter<ValidationFilter>()
            .RequireManageForWrites()
            .AddEndpointFilter<LegacyPermissionFilter>();

        // The role list carries no RequirePermission and is guarded only by the group filters.
        roles.MapGet("/", async (PosDbContext db, CancellationToken ct) =>
        {
            var list = await db.Roles.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
            return list.Select(x => x.ToDto()).ToList();
        });

        roles.MapPost("/", async (RoleRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("role.create", ct: ct)).Require(Permission.ManageUsers);
            // Request permissions are converted to core values with Mapping.ToCore before the role
            // is built.
            var role = new Role(r.Name, r.Permissions.Select(Mapping.ToCore), false, r.MaxDiscountPercent, r.DailyCompLimit);
            db.Roles.Add(role);
            await db.SaveChangesAsync(ct);
            return Results.Created($"{"/api/v1/roles"}/{role.Id}", role.ToDto());
        }).RequirePermission(Permission.ManageUsers);

        roles.MapPut("/{id:guid}", async (Guid id, RoleRequest r, PosDbContext db, OpContextFactory f, SessionCache sessions, Security.ClientCapabilities caps, HttpContext http, CancellationToken ct) =>
        {
            (await f.CreateAsync("role.update", ct: ct)).Require(Permission.ManageUsers);
            var role = await db.Roles.FirstOrDefaultAsync(x => x.Id == id, ct)
                       ?? throw new NotFoundException("Rol", id);
            role.Rename(r.Name);
            // İstemcinin görmediği izinler rolde korunur.
            role.SetPermissions(LegacyPermissions.KeepUnseen(
                r.Permissions.Select(Mapping.ToCore), role.Permissions,
                await caps.HiddenPermissionsAsync(http, ct)));
            // Discount and comp limits are applied after the permissions, and all of it is saved
            // in one SaveChanges.
            role.SetLimits(r.MaxDiscountPercent, r.DailyCompLimit);
            await db.SaveChangesAsync(ct);
            // Sessions are cleared because cached sessions may hold this role's old permissions or
            // limits.
            sessions.InvalidateAll();
            return role.ToDto();
        }).RequirePermission(Permission.ManageUsers);

        // Lists every entry in PermissionNames.All with its display name and whether the current
        // settings mark it as needing approval.
        app.MapGet("/api/v1/permissions", async (PosDbContext db, SettingsCache settings, CancellationToken ct) =>
        {
            var s = await settings.GetAsync(db, ct);
            return PermissionNames.All
                .Select(p => new PermissionInfoDto(p.ToDto(), PermissionNames.DisplayName(p), s.ApprovalRequiredPermissions.Contains(p)))
                .ToList();
        }).WithTags("Kullanıcı").AddEndpointFilter<LegacyPermissionFilter>();
    }

    private static async Task<string> TemporaryPinAsync(AuthService auth, Guid userId, CancellationToken ct)
    {
        // Makes up to 20 draws, each six digits taken one at a time from
        // RandomNumberGenerator.GetInt32(10).
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var pin = string.Concat(Enumerable.Range(0, 6)
                .Select(_ => (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10))));
            // Tekrarlı ya da ardışık rakamlardan oluşan zayıf PIN'ler elenir.
            if (pin.Distinct().Count() < 3 || "0123456789012".Contains(pin) || "9876543210987".Contains(pin)) continue;
            // A draw such as "483920" passes the weak-PIN check and is tested for uniqueness here.
            // "112211" (two distinct digits) and "789012" (inside the ascending run that wraps
            // from 9 to 0) are skipped before they reach this point.
            try
            {
                await auth.EnsurePinUniqueAsync(pin, userId, ct);
                return pin;
            }
            catch (DomainException e) when (e.Code == "error.user.pin_taken")
            {
            }
        }
        // Reached only after all 20 draws were weak or already taken. Any other DomainException
        // code from the uniqueness check has already propagated.
        throw new DomainException("pin_in_use");
    }

    public static void MapSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        // Writes need manage rights through RequireManageForWrites, and each write route also
        // requires ManageSettings.
        var group = app.MapGroup("/api/v1/settings").WithTags("Ayarlar")
            .AddEndpointFilter<ValidationFilter>()
            .RequireManageForWrites()
            .AddEndpointFilter<LegacyPermissionFilter>();

        // Salt bilgi: lisans reddinden muaf.
        group.MapGet("/", async (PosDbContext db, SettingsCache settings, CancellationToken ct) =>
            (await settings.GetAsync(db, ct)).ToDto()).LicenseExempt();

        // The settings PUT clears both the settings cache and the menu cache, so both reflect the
        // change.
        group.MapPut("/", async (UpdateSettingsRequest r, PosDbContext db, OpContextFactory f, SettingsCache settings, MenuService menu, Security.ClientCapabilities caps, HttpContext http, CancellationToken ct) =>
        {
            (await f.CreateAsync("settings.update", ct: ct)).Require(Permission.ManageSettings);
            // Settings live in one row with a fixed id, and FirstAsync throws if that row is
            // missing.
            var s = await db.Settings.FirstAsync(x => x.Id == RestaurantSettings.SingletonId, ct);
            // Görünen olmayan izinler korunur: bütünlük sınanmayan istemci
            // bilmediği izni slottan düşürüp bu uçla kapı dışı bırakamaz.
            s.Update(r.RestaurantName, r.CurrencyCode, r.ServiceChargeEnabled, r.DefaultServiceChargePercent,
                r.BusinessDayStartHour, r.RequireOpenCashSessionForPayment, r.DefaultRegisterName,
                r.ReceiptHeader, r.ReceiptFooter, r.PinMaxAgeDays,
                LegacyPermissions.KeepUnseen(
                    r.ApprovalRequiredPermissions.Select(Mapping.ToCore), s.ApprovalRequiredPermissions,
                    await caps.HiddenPermissionsAsync(http, ct)));
            // A null ClosingTime leaves the time untouched and an empty one clears it. "23:30"
            // sets 23:30, but "9:30" fails because HH needs two digits, which raises
            // validation_failed.
            if (r.ClosingTime is not null)
            {
                if (r.ClosingTime.Length == 0) s.SetClosingTime(null);
                else if (TimeOnly.TryParseExact(r.ClosingTime, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out var t)) s.SetClosingTime(t);
                else throw new DomainException("validation_failed");
            }
            // The stock-adjustment approval flag changes only when the request supplies it.
            if (r.StockAdjustNeedsApproval is { } stockApproval) s.SetStockAdjustNeedsApproval(stockApproval);

            await db.SaveChangesAsync(ct);
            // The settings cache is invalidated only after the save, so the next read loads the
            // stored row.
            settings.Invalidate();
            // Menü önbelleği de temizlenir.
            await menu.InvalidateAsync(ct);
            // The DTO is built from the tracked entity after saving.
            return s.ToDto();
        }).RequirePermission(Permission.ManageSettings);

        // Ölçeğin gömülü barkodu ayrı uçta.
        group.MapGet("/scale-barcode", async (PosDbContext db, CancellationToken ct) =>
            await ScaleBarcodeSettingsStore.GetAsync(db, ct)).RequirePermission(Permission.ManageSettings);

        group.MapPut("/scale-barcode", async (ScaleBarcodeSettingsDto r, PosDbContext db, OpContextFactory f, MenuService menu, TimeProvider time, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("settings.scale-barcode-update", ct: ct);
            ctx.Require(Permission.ManageSettings);
            // Validate returns an error text or null, and any error stops the update before
            // anything is saved.
            var error = ScaleBarcodeStandard.Validate(r);
            if (error is not null) throw new DomainException("validation_failed", error);
            // The barcode settings are stored with the current UTC time and the caller's user
            // name, and the menu cache is then cleared.
            await ScaleBarcodeSettingsStore.SaveAsync(db, r, time.GetUtcNow(), ctx.UserName, ct);
            await menu.InvalidateAsync(ct);
            // The response echoes the request body that was stored.
            return Results.Ok(r);
        }).RequirePermission(Permission.ManageSettings);

        // Sistem & güvenlik ayarları: tezgâhta PIN ile hızlı kullanıcı değiştirme.
        group.MapGet("/security", async (PosDbContext db, CancellationToken ct) =>
            new SecuritySettingsDto(await QuickPinLogin.IsEnabledAsync(db, ct)))
            .RequirePermission(Permission.ManageSettings);
        // Turns quick PIN login on or off after checking ManageSettings on the operation context.
        group.MapPut("/security", async (UpdateSecuritySettingsRequest r, PosDbContext db, OpContextFactory f, TimeProvider time, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("settings.security-update", ct: ct);
            ctx.Require(Permission.ManageSettings);
            // The flag is stored with the time and user name, and the response echoes the
            // requested value instead of reading it back.
            await QuickPinLogin.SetEnabledAsync(db, r.QuickPinLogin, time.GetUtcNow(), ctx.UserName, ct);
            return new SecuritySettingsDto(r.QuickPinLogin);
        }).RequirePermission(Permission.ManageSettings);
    }
}
