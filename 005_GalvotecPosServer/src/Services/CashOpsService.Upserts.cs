/*
 * Creates or updates owner accounts and cash registers for callers holding the settings-management
 * permission, rejecting trimmed names already used by another row, then saves and returns the
 * refreshed full list. A register rename is refused while a session with status 1 still refers to
 * the register only by its old name. Renaming the register that settings name as default also
 * renames that default, and the register resolver is invalidated after the save.
 */
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    public async Task<IReadOnlyList<OwnerAccountDto>> UpsertOwnerAccountAsync(
        Guid? id, OwnerAccountRequest r, CancellationToken ct)
    {
        var ctx = await users.CreateAsync(Tr.OPS_Text_UpsertOwnerAccount, false, ct);
        ctx.Require(Permission.ManageSettings);

        var name = r.Name.Trim();
        // The check skips the row being edited; when id is null, x.Id != id holds for every row,
        // so any existing row with that name blocks creation.
        if (await Db.OwnerAccounts.AnyAsync(x => x.Name == name && x.Id != id, ct))
            throw new DomainException(Tr.DEV_Text_414);

        var kind = r.Kind;
        if (id is { } existing)
        {
            var a = await Db.OwnerAccounts.FirstOrDefaultAsync(x => x.Id == existing, ct)
                    ?? throw new NotFoundException(Tr.FAST_Text_336, existing);
            a.Update(name, kind, r.IsActive);
        }
        else
        {
            var a = new OwnerAccount(name, kind);
            // The constructor takes no active flag, so an inactive new account is built and then
            // switched off through Update.
            if (!r.IsActive) a.Update(name, kind, false);
            Db.OwnerAccounts.Add(a);
        }

        await Db.SaveChangesAsync(ct);
        return await OwnerAccountsAsync(ct);
    }
}

public sealed partial class CashOpsService
{
    public async Task<IReadOnlyList<CashRegisterDto>> UpsertRegisterAsync(
        Guid? id, CashRegisterRequest r, CancellationToken ct)
    {
        var ctx = await users.CreateAsync(Tr.OPS_Text_UpsertRegister, false, ct);
        ctx.Require(Permission.ManageSettings);

        var name = r.Name.Trim();
        if (await Db.CashRegisters.AnyAsync(x => x.Name == name && x.Id != id, ct))
            throw new DomainException(Tr.DEV_Text_864);

        var renamedDefault = false;

        if (id is { } existing)
        {
            var cr = await Db.CashRegisters.FirstOrDefaultAsync(x => x.Id == existing, ct)
                     ?? throw new NotFoundException(Tr.DEV_Text_2639, existing);

            var oldName = cr.Name;
            // Checked before anything changes, so a refused rename leaves the register and the
            // settings untouched.
            if (oldName != name
                && await Db.CashRegisterSessions.AnyAsync(x =>
                       (int)x.Status == 1 && x.RegisterId == null && x.RegisterName == oldName, ct))
                throw new DomainException(Tr.DEV_Text_2094, oldName);

            var settings = await Db.Settings.FirstAsync(x => x.Id == RestaurantSettings.SingletonId, ct);
            // Compares against cr.Name before cr.Update overwrites it; swapping these steps would
            // stop the default from following the rename.
            if (settings.DefaultRegisterName == cr.Name && cr.Name != name)
            {
                settings.RenameDefaultRegister(name);
                renamedDefault = true;
            }
            cr.Update(name, r.DeviceId, r.IsActive, r.SortOrder);
        }
        else
        {
            var cr = new CashRegister(name, r.DeviceId, r.SortOrder);
            // As with accounts, an inactive register is created and then deactivated.
            if (!r.IsActive) cr.Update(name, r.DeviceId, false, r.SortOrder);
            Db.CashRegisters.Add(cr);
        }

        await Db.SaveChangesAsync(ct);
        // Runs only after the save succeeds; a failed save throws first and leaves the resolver as
        // it was.
        if (renamedDefault) registerResolver.Invalidate();
        return await RegistersAsync(ct);
    }
}
