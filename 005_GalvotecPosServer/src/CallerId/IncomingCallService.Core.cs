using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Incoming calls (caller ID): the call records, the screen DTO with the matched customer, and the
/// manual block list. The pieces of this class share the collaborators declared here.
/// </summary>
public sealed partial class IncomingCallService(
    PosDbContext db, OpContextFactory contexts, PosEventPublisher events, TimeProvider clock)
{
    /// <summary>Repeat calls of one number are counted over this window.</summary>
    private static readonly TimeSpan BadgeWindow = TimeSpan.FromHours(24);

    /// <summary>An order taken for a caller resolves that number's missed calls of this window.</summary>
    private static readonly TimeSpan MissedToOrderWindow = TimeSpan.FromHours(24);

    public async Task<IncomingCallDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        var record = await db.IncomingCalls.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new NotFoundException(Messages.CallerIdKayitBulunamadi, id);
        var customer = record.CustomerId is { } cid
            ? await db.Customers.AsNoTracking().Include(c => c.Addresses).FirstOrDefaultAsync(c => c.Id == cid, ct)
            : null;
        return await BuildDtoAsync(record, customer, await CallerIdSettingsStore.GetAsync(db, ct), true, ct);
    }

    /// <summary>The call is closed as missed from the screen (still ringing only).</summary>
    public async Task DismissAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("callerid.dismiss", false, ct);
        var record = await db.IncomingCalls.FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new NotFoundException(Messages.CallerIdKayitBulunamadi, id);
        if (!record.MarkMissed(ctx.Now)) return;
        await db.SaveChangesAsync(ct);
        await events.IncomingCallChanged(new IncomingCallChangedEvent(record.Id, IncomingCallStatus.Missed, null, ctx.Now));
    }

    public async Task CalledBackAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("callerid.called-back", false, ct);
        var record = await db.IncomingCalls.FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new NotFoundException(Messages.CallerIdKayitBulunamadi, id);
        if (!record.MarkCalledBack(ctx.Now, ctx.UserId)) return;
        await db.SaveChangesAsync(ct);
        await events.IncomingCallChanged(new IncomingCallChangedEvent(record.Id, IncomingCallStatus.CalledBack, null, ctx.Now));
    }

    /// <summary>Calls still missed (not answered or called back).</summary>
    private Task<int> MissedCountAsync(CancellationToken ct)
        => db.IncomingCalls.AsNoTracking().CountAsync(c => c.State == IncomingCallState.Missed, ct);

    /// <summary>Blocked numbers whose two-yearly review is due.</summary>
    public static async Task<int> ReviewDueCountAsync(PosDbContext db, DateTimeOffset now, CancellationToken ct)
    {
        var dueBase = now.AddMonths(-BlockedCaller.ReviewMonths);
        return await db.BlockedCallers.AsNoTracking()
            .CountAsync(b => (b.ReviewedAt ?? b.CreatedAt) <= dueBase, ct);
    }

    private static BlockedCallerDto ToBlockedDto(BlockedCaller b, IReadOnlyDictionary<Guid, string> names, DateTimeOffset now) => new()
    {
        Id = b.Id,
        Reason = b.Reason ?? string.Empty,
        CreatedAt = b.CreatedAt,
        CreatedBy = b.CreatedByUserId is { } c ? names.GetValueOrDefault(c) : null,
        ReviewedAt = b.ReviewedAt,
        ReviewedBy = b.ReviewedByUserId is { } r ? names.GetValueOrDefault(r) : null,
        ReviewDueAt = b.ReviewDueAt,
        ReviewDue = b.IsReviewDue(now),
    };

    /// <summary>
    /// Whether the caller's address lies in a served district; without served districts the
    /// zone is not configured, without an address it is unknown.
    /// </summary>
    private static (CallZoneStatus Zone, Guid? AddressId) ClassifyZone(CallerIdSettingsDto settings, CustomerAddress? address)
    {
        if (settings.ServedDistricts.Count == 0) return (CallZoneStatus.NotConfigured, null);
        if (address is null || string.IsNullOrWhiteSpace(address.District)) return (CallZoneStatus.Unknown, address?.Id);
        var served = settings.ServedDistricts.Any(d => string.Equals(d.Trim(), address.District.Trim(), StringComparison.CurrentCultureIgnoreCase));
        return (served ? CallZoneStatus.InZone : CallZoneStatus.OutOfZone, address.Id);
    }

    /// <summary>A normalised number for the screen, grouped "0532 123 45 67"; null for none.</summary>
    private static string? FormatPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 10) digits = "0" + digits;
        return digits.Length == 11
            ? $"{digits[..4]} {digits[4..7]} {digits[7..9]} {digits[9..]}"
            : phone;
    }
}
