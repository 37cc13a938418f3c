/*
 * Adds Permission.RefundPayment to each system role that lacks it, once per database. Whether
 * anything runs depends only on whether the marker row exists in IntegrationSettings. The marker
 * is saved in the same SaveChangesAsync call as the role changes.
 */
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Одноразовое обновление прав: системным ролям, у которых ещё нет права
/// FiscalCancel, оно добавляется. Факт выполнения сохраняется маркером
/// <c>permissions.fiscal-cancel-granted</c> в IntegrationSettings.
/// Идемпотентен: при наличии маркера ничего не делает.
/// </summary>
public static class FiscalCancelUpgrade
{
    public const string PermissionGrantedKey = "permissions.fiscal-cancel-granted";

    public static async Task RunAsync(PosDbContext db, DateTimeOffset now, ILogger logger, CancellationToken ct)
    {
        var granted = await db.IntegrationSettings.AnyAsync(s => s.Key == PermissionGrantedKey, ct);
        if (!granted)
        {
            var systemRoles = await db.Roles.Where(r => r.IsSystem).ToListAsync(ct);
            var touched = new List<string>();
            foreach (var r in systemRoles)
            {
                // Roles that already hold the permission are skipped, so they appear in neither
                // the marker nor the log.
                if (r.Permissions.Contains(Permission.RefundPayment)) continue;
                r.SetPermissions(r.Permissions.Append(Permission.RefundPayment).ToList());
                touched.Add(r.Name);
            }
            // The marker is written even when no role changed, with grantedTo serialized as an
            // empty array, so later runs stop at the existence check.
            db.IntegrationSettings.Add(new IntegrationSetting(
                PermissionGrantedKey,
                System.Text.Json.JsonSerializer.Serialize(new { at = now, grantedTo = touched }),
                now, "system"));
            await db.SaveChangesAsync(ct);
            if (touched.Count > 0)
                logger.LogInformation("Права FiscalCancel: добавлены ролям [{Roles}]", string.Join(", ", touched));
        }
    }
}
