/*
 * Runs three startup data upgrades, each guarded by a marker row in IntegrationSettings so it does
 * its work only while that marker is absent. RunAsync calls them in a fixed order: the grant to
 * system and "Menedżer" roles, the grant to other eligible roles, then the copy of QR-menu
 * sold-out flags onto products. Each step adds its marker in the same SaveChangesAsync call as its
 * role or product changes. A step that fails before saving leaves no marker and is attempted again
 * on the next start.
 */
using System.Text.Json;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Menu;

// Jednorazowe upgrade'y przy starcie serwera (idempotentne, znacznik w IntegrationSettings):
//  - CanToggleProductAvailability: najpierw dla ról systemowych i menedżera, potem dla pozostałych uprawnionych ról;
//  - menu.availability.migrated: oznaczenia „wyprzedane" z QR menu przenoszone do Product.SoldOutAt
//    ze źródłem QrImport.
public static class ProductAvailabilityUpgrade
{
    /// <summary>
    /// Marker keys. Renaming one makes its step run again on databases that already hold the old
    /// marker.
    /// </summary>
    public const string PermissionGrantedKey = "permissions.v111-granted";
    public const string PermissionGrantedToEligibleKey = "permissions.v111-granted-2";
    public const string QrMigratedKey = "menu.availability.migrated";

    public static async Task RunAsync(PosDbContext db, DateTimeOffset now, ILogger logger, CancellationToken ct)
    {
        await GrantPermissionOnceAsync(db, now, logger, ct);
        await GrantPermissionToEligibleRolesOnceAsync(db, now, logger, ct);
        await MigrateQrSoldOutOnceAsync(db, now, logger, ct);
    }

    public static async Task GrantPermissionOnceAsync(PosDbContext db, DateTimeOffset now, ILogger logger, CancellationToken ct)
    {
        // An existing marker means this grant already ran, so roles are not touched again.
        if (await db.IntegrationSettings.AnyAsync(x => x.Key == PermissionGrantedKey, ct)) return;

        var roles = await db.Roles.Where(r => r.IsSystem || r.Name == "Menedżer").ToListAsync(ct);
        var changed = new List<string>();
        // Roles that already hold the permission are skipped, so it is never appended twice. Only
        // newly granted role names go into changed.
        foreach (var r in roles.Where(r => !r.Permissions.Contains(Permission.ChangeProductAvailability)))
        {
            r.SetPermissions(r.Permissions.Append(Permission.ChangeProductAvailability).ToList());
            changed.Add(r.Name);
        }
        // The marker is written even when changed is empty, e.g. {"at":…, "roles":[]}, so the step
        // does not repeat.
        db.IntegrationSettings.Add(new IntegrationSetting(
            PermissionGrantedKey,
            JsonSerializer.Serialize(new { at = now, roles = changed }),
            now, "system"));
        await db.SaveChangesAsync(ct);
        if (changed.Count > 0) logger.LogInformation("Upgrade v1.1.17: uprawnienia dostępności produktów nadane rolom: {roles}", string.Join(", ", changed));
    }

    public static async Task GrantPermissionToEligibleRolesOnceAsync(PosDbContext db, DateTimeOffset now, ILogger logger, CancellationToken ct)
    {
        if (await db.IntegrationSettings.AnyAsync(x => x.Key == PermissionGrantedToEligibleKey, ct)) return;

        var roles = await db.Roles.ToListAsync(ct);
        var changed = new List<string>();
        // All roles are loaded and filtered in memory because eligibility is decided by a C#
        // method, not a query.
        foreach (var r in roles.Where(r => !r.Permissions.Contains(Permission.ChangeProductAvailability) && IsEligibleForAvailabilityPermission(r)))
        {
            r.SetPermissions(r.Permissions.Append(Permission.ChangeProductAvailability).ToList());
            changed.Add(r.Name);
        }

        db.IntegrationSettings.Add(new IntegrationSetting(
            PermissionGrantedToEligibleKey,
            JsonSerializer.Serialize(new { at = now, roles = changed }),
            now, "system"));
        await db.SaveChangesAsync(ct);
        if (changed.Count > 0)
            logger.LogInformation("Upgrade v1.1.18: CanToggleProductAvailability nadane istniejącym rolom: {Roles}",
                string.Join(", ", changed));
    }

    public static bool IsEligibleForAvailabilityPermission(Role role)
    {
        // The cashier role is excluded first with an exact ordinal match. A role with that name
        // and OpenShift still gets false.
        if (string.Equals(role.Name, Galvotec.Pos.Data.Seed.DbSeeder.CashierRoleName, StringComparison.Ordinal))
            return false;

        // For example, a custom role holding only ViewReports is eligible.
        return role.IsSystem
            || role.Name == "Menedżer"
            || role.Permissions.Contains(Permission.OpenShift)
            || role.Permissions.Contains(Permission.ViewReports);
    }

    public static async Task MigrateQrSoldOutOnceAsync(PosDbContext db, DateTimeOffset now, ILogger logger, CancellationToken ct)
    {
        if (await db.IntegrationSettings.AnyAsync(x => x.Key == QrMigratedKey, ct)) return;

        var meta = await QrMenu.QrMenuStore.GetProductsAsync(db, ct);
        // Keys of QR metadata entries flagged SoldOut are matched against Product.Id below.
        var ids = meta.Where(m => m.Value.SoldOut).Select(m => m.Key).ToList();
        // Inactive products and products already marked sold out are left alone, so an existing
        // SoldOutAt is not overwritten.
        var products = await db.Products.Where(p => ids.Contains(p.Id) && p.IsActive && p.SoldOutAt == null).ToListAsync(ct);
        foreach (var p in products) p.MarkSoldOut(now, "Migracja 1.1.17", ProductSoldOutSource.QrImport);
        // The marker records how many products were marked, 0 included.
        db.IntegrationSettings.Add(new IntegrationSetting(
            QrMigratedKey,
            JsonSerializer.Serialize(new { at = now, count = products.Count }),
            now, "system"));
        await db.SaveChangesAsync(ct);
        if (products.Count > 0) logger.LogInformation("Upgrade v1.1.17: przeniesiono {Count} wyprzedań z QR do ustawień produktów", products.Count);
    }
}
