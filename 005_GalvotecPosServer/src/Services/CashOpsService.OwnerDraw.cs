/*
 * Records an owner cash draw against a cash session. The operator must hold and be approved for
 * owner-cash permission. The draw goes to either the requested owner account or a default-named
 * account, which is created or reactivated as needed. The draw is then applied to the loaded
 * session, saved, and the refreshed session view is returned.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Printing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    private async Task<decimal?> ApprovalLimitAsync(CancellationToken ct)
    {
        var raw = await _db.IntegrationSettings.AsNoTracking().Where(x => x.Key == SettingKeys.PosCloudConnector).Select(x => x.ValueJson).FirstOrDefaultAsync(ct);
        // Yields null when the connector setting row is absent or its JSON deserializes to null.
        return raw is not null ? JsonSerializer.Deserialize<CloudSnap>(raw)?.ApprovalLimit : null;
    }

    public async Task<CashSessionDto> AddOwnerDrawAsync(Guid sessionId, OwnerDrawRequest r, CancellationToken ct)
    {
        var op = await _contexts.CreateAsync(Database.Permissions.All, false, ct); op.RequireOwnAndApproved(Permission.OwnerCash);
        // An empty account id selects the default-named account instead of a lookup.
        OwnerAccount account = r.OwnerAccountId == Guid.Empty
            ? await ResolveOrCreateOwnerAccountNamedAsync(ct)
            : (await _db.OwnerAccounts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == r.OwnerAccountId, ct) ?? throw new NotFoundException(Database.Entities.OwnerAccount, r.OwnerAccountId));
        var s = await LoadSessionAsync(sessionId, ct);
        s.AddOwnerDraw(r.Amount, account, r.Note, op);
        await _db.SaveChangesAsync(ct);
        return await _cash.GetAsync(sessionId, ct);
    }

    private async Task<OwnerAccount> ResolveOrCreateOwnerAccountNamedAsync(CancellationToken ct)
    {
        const string n = Database.CashOwner.Default;
        var found = await _db.OwnerAccounts.FirstOrDefaultAsync(x => x.Name == n, ct);
        if (found is null) { found = new OwnerAccount(n, OwnerAccountKind.ProOwner); _db.OwnerAccounts.Add(found); }
        else if (!found.IsActive) found.Update(found.Name, found.Kind, true);
        else return found;
        // Only a newly added or reactivated account reaches this save, so it is stored before the
        // draw.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            // On a failed save, the pending entity is detached so later SaveChanges calls do not
            // retry it. The stored row with that name is then loaded, and FirstAsync throws if
            // none exists.
            _db.Entry(found).State = EntityState.Detached;
            found = await _db.OwnerAccounts.FirstAsync(x => x.Name == n, ct);
        }
        return found;
    }
}
