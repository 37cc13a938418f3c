/*
 * Exposes routes for customer listing, details, creation, updates, addresses and accounts in one
 * group. The group requires ManageCustomers and applies RequireManageForWrites. Reads and entity
 * writes go straight through PosDbContext with EF Core, while account payments and statements are
 * delegated to CustomerAccountService. Write routes first build an operation context from
 * OpContextFactory, then load the customer with its addresses, call a domain method on the entity,
 * save, and return the refreshed DTO.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class ManagementEndpoints
{

    public static void MapCustomerEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/customers").WithTags("Müşteri")
            .AddEndpointFilter<ValidationFilter>()
            .RequirePermission(Permission.ManageCustomers).RequireManageForWrites();

        group.MapGet("/", async (string? search, string? phone, int? page, int? pageSize, bool? accountOnly, bool? withBalance, PosDbContext db, CancellationToken ct) =>
        {
            // Paging.Normalize fills in missing page values, and the skip below is (p - 1) * s, so
            // page 3 with size 20 skips 40 rows and takes 20.
            var (p, s) = Paging.Normalize(page, pageSize);
            // Inactive customers never appear in this listing, and rows are read untracked because
            // they are only mapped to summaries.
            var q = db.Customers.AsNoTracking().Where(c => c.IsActive);
            if (accountOnly == true) q = q.Where(c => c.IsAccountEnabled);
            if (withBalance == true) q = q.Where(c => c.AccountBalance != 0);
            // Telefon LookupHash üzerinden arar.
            if (!string.IsNullOrWhiteSpace(phone))
            {
                // The phone is normalized before hashing, so only a full number that hashes to the
                // stored value matches; a partial number finds nothing.
                var hash = FieldEncryption.LookupHash(Customer.NormalizePhone(phone));
                q = q.Where(c => c.PhoneLookupHash == hash);
            }

            // Arama isimde sunucu tarafında yapılır. Telefon artık düz saklanmadığı için telefon içinde arama desteklenmez.
            if (!string.IsNullOrWhiteSpace(search)) q = q.Where(c => c.Name.Contains(search.Trim()));
            // The total is counted on the filtered query before Skip and Take, so it reports every
            // match rather than just this page.
            var total = await q.CountAsync(ct);
            var rows = await q.OrderBy(c => c.Name).Skip((p - 1) * s).Take(s).ToListAsync(ct);
            return new PagedResult<CustomerSummaryDto>(rows.Select(c => c.ToSummary()).ToList(), p, s, total);
        });

        group.MapGet("/{id:guid}", async (Guid id, PosDbContext db, CancellationToken ct) =>
        {
            // Unlike the listing, this lookup does not filter on IsActive, so an inactive customer
            // can still be read by id.
            var c = await db.Customers.AsNoTracking().Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Müşteri", id);
            return c.ToDto();
        });

        group.MapPost("/", async (CustomerRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("customer.create", ct: ct);
            var c = new Customer(r.Name, r.Phone, ctx.Now);
            // A caller without ManageCustomers may create a plain customer, but is refused if the
            // request enables the account or sets a credit limit.
            if (!ctx.Has(Permission.ManageCustomers)
                && (r.IsAccountEnabled || r.CreditLimit.HasValue))
                throw new PermissionDeniedException(Permission.ManageCustomers);
            // The constructor takes only name and phone, and Update then applies every other field
            // from the request, including IsActive.
            c.Update(r.Name, r.Phone, r.Email, r.Note, r.IsAccountEnabled, r.CreditLimit, r.IsActive);
            db.Customers.Add(c);
            await db.SaveChangesAsync(ct);
            return Results.Created($"{"/api/v1/customers"}/{c.Id}", c.ToDto());
        });

        group.MapPut("/{id:guid}", async (Guid id, CustomerRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("customer.update", ct: ct)).Require(Permission.ManageCustomers);
            // The customer is loaded tracked and with Addresses, so the change is saved and the
            // returned DTO lists the addresses.
            var c = await db.Customers.Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Müşteri", id);
            c.Update(r.Name, r.Phone, r.Email, r.Note, r.IsAccountEnabled, r.CreditLimit, r.IsActive);
            await db.SaveChangesAsync(ct);
            return c.ToDto();
        });

        group.MapPost("/{id:guid}/addresses", async (Guid id, CustomerAddressRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            await f.CreateAsync("customer.address-add", ct: ct);
            // Addresses are included so AddAddress works on the loaded collection and the response
            // shows the new address.
            var c = await db.Customers.Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Müşteri", id);
            c.AddAddress(r.Title, r.AddressLine, r.District, r.City, r.Directions);
            await db.SaveChangesAsync(ct);
            return c.ToDto();
        });

        group.MapDelete("/{id:guid}/addresses/{addressId:guid}", async (Guid id, Guid addressId, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("customer.address-remove", ct: ct)).Require(Permission.ManageCustomers);
            var c = await db.Customers.Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new NotFoundException("Müşteri", id);
            // RemoveAddress works on the loaded Addresses collection, and SaveChanges persists the
            // removal.
            c.RemoveAddress(addressId);
            await db.SaveChangesAsync(ct);
            return c.ToDto();
        });

        // A payment on the account may be taken while sales are closed.
        group.MapPost("/{id:guid}/account/payments", (Guid id, AccountPaymentRequest r, CustomerAccountService s, CancellationToken ct) =>
            s.ReceivePaymentAsync(id, r, ct)).RequirePermission(Permission.ManageCustomers).AllowWhenSalesClosed();

        // from and to may be null, and skip and take are passed after the token to match
        // StatementAsync's parameter order.
        group.MapGet("/{id:guid}/account/statement", (Guid id, DateOnly? from, DateOnly? to, int? skip, int? take, CustomerAccountService s, CancellationToken ct) =>
            s.StatementAsync(id, from, to, ct, skip, take)).RequirePermission(Permission.ManageCustomers);
    }
}
