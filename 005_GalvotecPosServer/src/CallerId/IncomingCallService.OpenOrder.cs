/*
 * Turns an incoming call into an order draft. It checks order-create permission, loads the call,
 * and matches the caller to an active customer by stored customer id or by phone lookup hash. If
 * no customer matches, it creates one, then picks an address. The call is marked answered and
 * saved before the change event is published and missed calls for the same phone hash are
 * resolved. A second method returns the phone of the newest active customer that has one, or a
 * fixed message otherwise.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

public sealed partial class IncomingCallService
{
    public async Task<IncomingCallOrderDraftDto> OpenOrderAsync(Guid id, IncomingCallOpenOrderRequest r, CancellationToken ct)
    {
        OpContext ctx = await contexts.CreateAsync("callerid.open-order", false, ct);
        ctx.Require(Permission.OrderCreate);

        IncomingCallRecord rec = await db.IncomingCalls.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(Messages.CallerIdKayitBulunamadi, id);

        Customer? customer = null;
        if (rec.CustomerId.HasValue)
        {
            Guid cid = rec.CustomerId.Value;
            customer = await db.Customers.Include(c => c.Addresses)
                .FirstOrDefaultAsync(c => c.Id == cid && c.IsActive, ct);
        }
        // This runs when the call has no customer id or its customer is inactive or missing; if
        // several active customers share the hash, the newest created one wins.
        if (customer == null && rec.Phone != null)
        {
            string hash = FieldEncryption.LookupHash(rec.Phone);
            customer = await db.Customers.Include(c => c.Addresses)
                .Where(c => c.IsActive && c.PhoneLookupHash == hash)
                .OrderByDescending(c => c.CreatedAt)
                .FirstOrDefaultAsync(ct);
        }

        bool created = false;
        if (customer == null)
        {
            // With no match and a blank name the request fails before anything is saved.
            if (string.IsNullOrWhiteSpace(r.NewCustomerName))
                throw new DomainException(Messages.YeniMusteriAdiGerekli);

            customer = new Customer(r.NewCustomerName, rec.Phone, ctx.Now);
            db.Customers.Add(customer);
            created = true;
        }

        CustomerAddress? addr = null;
        if (!string.IsNullOrWhiteSpace(r.NewAddressLine))
        {
            // A new address line takes precedence over AddressId. The first address is labelled
            // "Ev", later ones by position, e.g. two existing addresses gives "Adres 3".
            addr = customer.AddAddress(
                customer.Addresses.Count == 0 ? "Ev" : "Adres " + (customer.Addresses.Count + 1),
                r.NewAddressLine,
                r.NewAddressDistrict, null, null);
        }
        else if (r.AddressId.HasValue)
        {
            CustomerAddress? found = customer.Addresses.FirstOrDefault(a => a.Id == r.AddressId.Value);
            if (found == null) throw new NotFoundException(Messages.CallerIdMusteriAdresBulunamadi, r.AddressId.Value);
            addr = found;
        }
        else
        {
            // With no addresses this stays null, so the draft carries null address id and text.
            addr = customer.Addresses.FirstOrDefault();
        }

        rec.MarkAnswered(ctx.Now, ctx.UserId, customer.Id);
        // One save persists any new customer, new address and the answered state together; events
        // are sent only after it succeeds.
        await db.SaveChangesAsync(ct);

        await events.IncomingCallChanged(new IncomingCallChangedEvent(rec.Id, IncomingCallStatus.Answered, null, ctx.Now));
        await ResolveMissedAsync(db, events, rec.PhoneLookupHash, customer.Id, ctx.Now, ctx.UserId, rec.Id, ct);

        return new IncomingCallOrderDraftDto(rec.Id, customer.Id, customer.Name, addr?.Id, addr?.ToSingleLine(), created);
    }

    public async Task<string> GetCallerIdModeAsync(CancellationToken ct)
    {
        string? v = await db.Customers.AsNoTracking()
            .Where(c => c.IsActive && c.Phone != null)
            .OrderByDescending(c => c.CreatedAt)
            .Select(c => c.Phone).FirstOrDefaultAsync(ct);
        // When no active customer has a phone, the fixed message is returned instead.
        return v ?? Messages.CallerIdModuIlkCagri;
    }
}
