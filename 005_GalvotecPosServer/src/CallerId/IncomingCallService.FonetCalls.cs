/*
 * Records incoming phone calls against a POS session and moves stored calls into acknowledged,
 * called-back and missed states, sending a Realtime event after each saved change. Each write
 * method gets an OpContext from Contexts for its time and user, then loads or creates an
 * IncomingCallRecord in Db. It saves the record before it sends the event. Reads turn records into
 * IncomingCallDto through ToDtoAsync, which joins the customer and its addresses with the
 * caller-ID settings and today's counts from Tracking. ListAsync calls Tracking.CloseStaleAsync
 * before it queries.
 */
using Galvotec.Pos.Core.Audit;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Caller-ID: vhodni telefonski klici (Fonet) i zapis u bazu.
/// </summary>
public sealed partial class IncomingCallService
{
    /// <param name="number">Broj koji je zvao (sirov string s PBX-a).</param>
    /// <param name="session">Odgovorni POS portal (obvezno) — evidencija se veže uz njega.</param>
    /// <param name="receivedAt">Trenutak prijma klica (UTC; Fonet CALLED_TIME).</param>
    public async Task<IncomingCallDto> RegisterCallAsync(
        string? number, Guid session, DateTime receivedAt, CancellationToken ct = default)
    {
        OpContext ctx = await Contexts.CreateAsync(S.uP, false, ct);
        CallerIdSettingsDto s = await CallerIdSettingsStore.GetAsync(Db, ct);

        // The customer lookup runs only when the caller-ID settings are enabled. When they are
        // disabled, or no customer matches, the record is stored with a null customer id.
        Customer? customer = s.Enabled ? await FindCustomerByPhoneAsync(number, ct) : null;
        IncomingCallRecord rec = IncomingCallRecord.Register(
            number, session, receivedAt, ctx.Now, customer is null ? null : customer.Id);
        Db.IncomingCalls.Add(rec);
        // Saving before ToDtoAsync and the broadcast means the event carries the Id of a stored
        // row. It also means the DTO's queries on Db run after the new call is in place.
        await Db.SaveChangesAsync(ct);

        IncomingCallDto dto = await ToDtoAsync(rec, s, customer, ct, includeUnknownToday: true);
        // The event always reports Incoming with the record's ReceivedAt, whatever status Register
        // gave the record.
        await Realtime.IncomingCallChanged(new IncomingCallChangedEvent(rec.Id, IncomingCallStatus.Incoming, null, rec.ReceivedAt));
        return dto;
    }

    /// <summary>Aktivni klic (Fonet IN_PROGRESS) — ista evidencija.</summary>
    public Task<IncomingCallDto> RecordInProgressAsync(string? number, Guid session, DateTime receivedAt, CancellationToken ct = default) =>
        RegisterCallAsync(number, session, receivedAt, ct);

    /// <summary>Nepoznati broj — evidencija bez identifikacije.</summary>
    public Task<IncomingCallDto> RecordUnknownAsync(string? number, Guid session, DateTime receivedAt, CancellationToken ct = default) =>
        RegisterCallAsync(number, session, receivedAt, ct);

    /// <summary>Označi klic kao prijavljen.</summary>
    public async Task AcknowledgeAsync(Guid id, CancellationToken ct = default)
    {
        OpContext ctx = await Contexts.CreateAsync(S.usp, false, ct);
        IncomingCallRecord rec = await Db.IncomingCalls.FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new NotFoundException(S.utp, id);
        // Acknowledge returns false when it makes no change. In that case nothing is saved and no
        // event is sent.
        if (rec.Acknowledge(ctx.Now, ctx.UserId))
        {
            await Db.SaveChangesAsync(ct);
            await Realtime.IncomingCallChanged(new IncomingCallChangedEvent(rec.Id, IncomingCallStatus.Acknowledged, null, ctx.Now));
        }

    }

    /// <summary>Označi klic kao povratni (povratni poziv uspostavljen).</summary>
    public async Task MarkCalledBackAsync(Guid id, CancellationToken ct = default)
    {
        OpContext ctx = await Contexts.CreateAsync(S.uqp, false, ct);
        IncomingCallRecord rec = await Db.IncomingCalls.FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new NotFoundException(S.utp, id);
        // This follows the same save-then-broadcast rule as AcknowledgeAsync, with the acting user
        // id passed along with the timestamp.
        if (rec.MarkCalledBack(ctx.Now, ctx.UserId))
        {
            await Db.SaveChangesAsync(ct);
            await Realtime.IncomingCallChanged(new IncomingCallChangedEvent(rec.Id, IncomingCallStatus.CalledBack, null, ctx.Now));
        }

    }

    /// <summary>Označi klic kao propušten.</summary>
    public async Task MarkMissedAsync(Guid id, CancellationToken ct = default)
    {
        OpContext ctx = await Contexts.CreateAsync(S.uro, false, ct);
        IncomingCallRecord rec = await Db.IncomingCalls.FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new NotFoundException(S.utp, id);
        // Unlike the other two transitions, MarkMissed receives only the time and no user id.
        if (rec.MarkMissed(ctx.Now))
        {
            await Db.SaveChangesAsync(ct);
            await Realtime.IncomingCallChanged(new IncomingCallChangedEvent(rec.Id, IncomingCallStatus.Missed, null, ctx.Now));
        }

    }

    /// <summary>Pojedini zapis s join-ovima.</summary>
    public async Task<IncomingCallDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        IncomingCallRecord rec = await Db.IncomingCalls.AsNoTracking()
                .FirstOrDefaultAsync((IncomingCallRecord r) => r.Id == id, ct)
            ?? throw new NotFoundException(S.utp, id);
        // Addresses are included so that ToDtoAsync can list them. If the stored customer id no
        // longer resolves, customer stays null, and the DTO gets no name and an empty address
        // list.
        Customer? customer = rec.CustomerId is { } cid
            ? await Db.Customers.AsNoTracking().Include((Customer c) => c.Addresses).FirstOrDefaultAsync((Customer c) => c.Id == cid, ct)
            : null;
        // Passing true asks for the unknown-today block, which appears only when the record has no
        // customer.
        return await ToDtoAsync(rec, await CallerIdSettingsStore.GetAsync(Db, ct), customer, ct, true);
    }

    /// <summary>Lista klicova; zastarjeli se prije toga zatvaraju (housekeeping).</summary>
    public async Task<IncomingCallListDto> ListAsync(int? take = null, bool missedOnly = false, CancellationToken ct = default)
    {
        CallerIdSettingsDto s = await CallerIdSettingsStore.GetAsync(Db, ct);
        // This runs before the query, so anything it writes to Db is already stored when the list
        // is read.
        await Tracking.CloseStaleAsync(Db, s, ct);
        IQueryable<IncomingCallRecord> q = Db.IncomingCalls.AsNoTracking();
        if (missedOnly)
        {
            q = q.Where((IncomingCallRecord r) => r.Status == IncomingCallStatus.Missed);
        }
        q = q.OrderByDescending((IncomingCallRecord r) => r.ReceivedAt);
        if (take.HasValue)
        {
            // Take is applied after the descending sort, so take 5 yields the five newest calls.
            // Without take, every matching row is returned.
            q = q.Take(take.Value);
        }
        List<IncomingCallRecord> records = await q.ToListAsync(ct);
        // All customers with their addresses are loaded once and looked up by id for each record,
        // instead of one query per row.
        Dictionary<Guid, Customer> allCustomers = await Db.Customers.AsNoTracking().Include((Customer c) => c.Addresses).ToDictionaryAsync((Customer c) => c.Id, ct);
        List<IncomingCallDto> items = new List<IncomingCallDto>();
        foreach (IncomingCallRecord r in records)
        {
            Customer? c = null;
            if (r.CustomerId.HasValue)
            {
                // TryGetValue leaves c null when no customer has that id, and ToDtoAsync then
                // builds an unnamed entry.
                allCustomers.TryGetValue(r.CustomerId.Value, out c);
            }
            items.Add(await ToDtoAsync(r, s, c, ct, false)); // već zatvorene — bez ponovnog housekeepinga/lookupa
        }
        // These list-level counts are read after the loop, so they come after every
        // Tracking.StartAsync call made for the items.
        Dictionary<string, int> counts = await Tracking.TodayCountsAsync(Db, s, ct);

        int missedToday = await Tracking.TodayMissedAsync(Db, s, ct);
        return new IncomingCallListDto(items, missedToday, counts);
    }

    private async Task<IncomingCallDto> ToDtoAsync(
        IncomingCallRecord r, CallerIdSettingsDto s, Customer? customer, CancellationToken ct, bool includeUnknownToday = false)
    {
        // StartAsync runs for every record converted here, including the no-tracking records read
        // by GetAsync and ListAsync.
        await Tracking.StartAsync(Db, r, ct);
        Dictionary<string, int> tc = await Tracking.TodayCountsAsync(Db, s, ct);

        int missed = await Tracking.TodayMissedAsync(Db, s, ct);
        // The name is first and last name joined by a space and then trimmed, so a blank last name
        // gives just the first name. Retired addresses are dropped. When includeUnknownToday is
        // set and there is no customer, UnknownTodayDto carries the "unknown" entry of today's
        // counts, or 0 if that key is absent. All timestamps are converted with ToUniversalTime
        // before they go into the DTO.
        return new IncomingCallDto(r.Id, r.PhoneE164, r.CustomerId, (customer is not null) ? $"{customer.FirstName} {customer.LastName}".Trim() : null, r.Match.ToString(), s.Enabled, r.Status.ToString(), r.ReceivedAt.ToUniversalTime(), r.AcknowledgedAt?.ToUniversalTime(), r.CalledBackAt?.ToUniversalTime(), (r.SessionNumber == null) ? null : D(r.SessionNumber), (r.RelayNumber == null) ? null : D(r.RelayNumber), r.DurationSeconds, r.Note, tc, missed, (customer?.Addresses ?? new List<CustomerAddress>()).Where((CustomerAddress a) => !a.Retired).Select((CustomerAddress a) => new KnownAddressDto(a.DisplayLine, a.LocationType.ToString())).ToList(), (includeUnknownToday && r.CustomerId == null) ? new UnknownTodayDto(tc.TryGetValue("unknown", out var value) ? value : 0) : null);
    }
}
