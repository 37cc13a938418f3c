/*
 * Performs one-time startup upgrades for cash registers and the owner-cash permission, each
 * guarded by a marker row in IntegrationSettings. RunAsync first migrates registers, logging any
 * failure other than cancellation so the permission grant still runs. It then grants
 * Permission.OwnerCash to every system role that lacks it. MigrateRegistersAsync creates one
 * CashRegister per distinct register name found in sessions, then links open sessions to registers
 * by name.
 */
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Galvotec.Pos.Server.Services;
public static class OwnerCashUpgrade
{
    public const string PermissionGrantedKey = "permissions.owner-cash-granted";
    public const string RegistersMigratedKey="cash.registers-migrated";
    public static async Task RunAsync(PosDbContext db,DateTimeOffset now,ILogger logger,CancellationToken ct){
        try{await MigrateRegistersAsync(db,now,logger,ct);}
        catch(Exception ex)when(ex is not OperationCanceledException)
        {
            // Drops pending tracked changes so the permission save below cannot persist a
            // half-finished migration. Registers already saved stay, but the marker row was not
            // written, so the migration runs again on the next call.
            db.ChangeTracker.Clear();
            logger.LogError(ex,"Migracja kas/rejestrow: blad (ponowienie przy nastepnym starcie).");
        }
        if(!await db.IntegrationSettings.AnyAsync(x=>x.Key==PermissionGrantedKey,ct))
        {
            // System roles are loaded first, and the check for OwnerCash is done in memory.
            var targets=(await db.Roles.Where(r=>r.IsSystem).ToListAsync(ct))
                .Where(r=>!r.Permissions.Contains(Permission.OwnerCash)).ToList();
            foreach(var r in targets){r.SetPermissions(r.Permissions.Append(
                Permission.OwnerCash).ToList());}
            // The marker is written even when no role changed, so the grant runs once. A role that
            // later loses OwnerCash does not get it back.
            db.IntegrationSettings.Add(new IntegrationSetting(PermissionGrantedKey,
                JsonSerializer.Serialize(new{at=now,roles=targets.Select(x=>x.Name).ToList()}),
                now,ServerSettingsAuthor.ConfigSyncId));
            await db.SaveChangesAsync(ct);
            if(targets.Count>0)logger.LogInformation("OwnerCashUpgrade: rola(e) {Roles} otrzymaly uprawnienie kasa/rejestry (posiadaczom pelna sprzedaz).",string.Join(", ",targets.Select(r=>r.Name)));
        }
    }
    public static async Task MigrateRegistersAsync(PosDbContext db,DateTimeOffset now,ILogger logger,CancellationToken ct)
    {
        if(!await db.IntegrationSettings.AnyAsync(x=>x.Key==RegistersMigratedKey,ct))
        {
            var sessions=await db.CashRegisterSessions.AsNoTracking().GroupBy(s=>s.RegisterName)
                .Select(g=>new{Name=g.Key,Last=g.Max(s=>s.OpenedAt),
                    AnyOpen=g.Any(s=>s.Status==CashSessionStatus.Open)})
                .ToListAsync(ct);
            // Sort positions follow creation order: the default register gets 0, then session
            // names by most recent opening.
            var order=0;var added=0;
            var defaultReg=await db.Settings.AsNoTracking().Where(x=>x.Id==RestaurantSettings.SingletonId)
                .Select(x=>x.DefaultRegisterName).FirstOrDefaultAsync(ct);
            if(defaultReg is not null){await UpsertAsync(defaultReg,true);}
            foreach(var s in sessions.OrderByDescending(x=>x.Last))
                await UpsertAsync(s.Name,s.AnyOpen||s.Last>=now.AddDays(-30));
            db.IntegrationSettings.Add(new IntegrationSetting(RegistersMigratedKey,
                JsonSerializer.Serialize(new{at=now,rejestry=added}),now,ServerSettingsAuthor.ConfigSyncId));
            await db.SaveChangesAsync(ct);
            if(added>0)logger.LogInformation("Migracja kas/rejestrow: utworzono {N} rejestr(ow) z istniejacych sesji kasowych.",added);
            async Task UpsertAsync(string name,bool active)
            {
                if(string.IsNullOrWhiteSpace(name))return;
                // Existing names, including a default name that also appears in sessions, are
                // skipped without using up an order value.
                if(await db.CashRegisters.AnyAsync(x=>x.Name==name,ct))return;
                var r=new CashRegister(name,null,order);
                if(!active)r.Update(name,null,false,order);
                order++;
                db.CashRegisters.Add(r);
                // Each register is saved immediately so the next AnyAsync check sees it.
                await db.SaveChangesAsync(ct);added++;
            }
        }
        // Runs on every call, even after the marker exists.
        await LinkOpenSessionsAsync(db,logger,ct);
    }
    public static async Task LinkOpenSessionsAsync(PosDbContext db,ILogger logger,CancellationToken ct)
    {
        // Sessions are tracked so that LinkRegister changes are saved. Sessions whose name matches
        // no register stay unlinked and are left out of the logged count.
        var orphans=await db.CashRegisterSessions.Where(s=>s.Status==CashSessionStatus.Open&&s.RegisterId==null).ToListAsync(ct);
        if(orphans.Count==0)return;
        foreach(var s in orphans)
        {
            var name=s.RegisterName;
            var id=await db.CashRegisters.AsNoTracking().Where(x=>x.Name==name)
                .Select(x=>(Guid?)x.Id).FirstOrDefaultAsync(ct);
            if(id.HasValue)s.LinkRegister(id.Value);
        }
        await db.SaveChangesAsync(ct);
        logger.LogInformation("OwnerCashUpgrade: dolinkowano {Count} otwarta(ych) sesje kasowa(e) do istniejacych rejestrow.",orphans.Count(s=>s.RegisterId!=null));
    }
}
