/*
 * Stores each incoming call, links it to a known customer when the screen info carries a valid
 * contact id, and pushes the resulting DTO to realtime listeners. A separate sweep clears legacy
 * phones on blocked-caller rows, then deletes call history older than the configured retention.
 * Blocked callers can also be removed, which requires the settings permission.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Pos;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Skambintojo ID: įeinančių skambučių įrašymas ir pranešimas realiu laiku,
/// užblokuotų numerių valdymas ir senos istorijos išvalymas.
/// </summary>
public sealed partial class IncomingCallService
{
    ///<summary>Istorijos išvalymas pagal nustatymų saugojimo dienas (1–365); seni užblokuotų numerių įrašai anonimizuojami.</summary>
    public async Task<int> RetentionSweepAsync(DateTimeOffset now, CancellationToken ct)
    {
        CallerIdSettingsDto settings = await CallerIdSettingsStore.GetAsync(db, ct);
        // The clamp keeps the window between 1 and 365 days, e.g. RetentionDays 0 keeps one day
        // and 1000 keeps 365.
        var cutoff = now.AddDays(-Math.Clamp(settings.RetentionDays, 1, 365));
        var anonymized = 0;
        foreach (BlockedCaller entity in await db.BlockedCallers.ToListAsync(ct))
        {
            if (entity.ClearLegacyPhone()) anonymized++;
        }
        // Only entries whose ClearLegacyPhone returned true are counted, so nothing is saved when
        // none changed.
        if (anonymized > 0) await db.SaveChangesAsync(ct);

        // Runs as one set-based delete, outside the change tracker, and returns the number of rows
        // removed; calls exactly at the cutoff are kept.
        return await db.IncomingCalls.Where(c => c.ReceivedAt < cutoff).ExecuteDeleteAsync(ct);
    }

    public async Task<IncomingCallDto> IncomingCallAsync(CallScreenInfo info, CancellationToken ct, bool isTest = false)
    {
        CallerIdSettingsDto settings = await CallerIdSettingsStore.GetAsync(db, ct);
        var normalized = Customer.NormalizePhone(info.NormalizedPhone);
        Customer? customer = null;
        // The id must parse in hyphenated "D" form; otherwise the call is stored with no customer.
        if (info.Contact is { } contact && Guid.TryParseExact(contact.Id, "D", out var cid))
            customer = await db.Customers.AsNoTracking().Include(c => c.Addresses).FirstOrDefaultAsync(c => c.Id == cid, ct);

        var record = new IncomingCallRecord(info.Call.Line, info.Call.RawNumber, normalized, info.Call.ReceivedAt, customer?.Id, isTest);
        db.IncomingCalls.Add(record);
        // The record is persisted before the DTO is built and broadcast, so listeners only hear
        // about stored calls.
        await db.SaveChangesAsync(ct);

        IncomingCallDto dto = await BuildDtoAsync(record, customer, settings, true, ct);
        await events.IncomingCall(dto);
        return dto;
    }

    public async Task CancelAsync(Guid id, CancellationToken ct)
    {
        (await contexts.CreateAsync("", false, ct)).Require(Permission.ManageSettings);
        BlockedCaller? entity = await db.BlockedCallers.FirstOrDefaultAsync(c => c.Id == id, ct);
        // An unknown id is ignored without error.
        if (entity is null) return;
        db.BlockedCallers.Remove(entity);
        await db.SaveChangesAsync(ct);
    }
}
