/*
 * Records payments a customer makes against their on-account balance and builds paged account
 * statements from sale and payment history. A cash payment is also booked as an incoming movement
 * on an open cash register session for the device, which may be opened automatically when settings
 * require a session. The customer change, payment record, cash movement and security event are
 * saved together. The statement merges on-account sales, their voids and account payments into one
 * time-ordered ledger. It derives the period's opening balance by backing the listed movements out
 * of the customer's current balance.
 */
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
namespace Galvotec.Pos.Server.Services;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Orders;
public sealed class CustomerAccountService
{
    private readonly PosDbContext _db;
    private readonly OpContextFactory _contexts;
    private readonly CashService _cash;
    private readonly SettingsCache _settings;
    private readonly BusinessClock _clock;

    public CustomerAccountService(PosDbContext db, OpContextFactory contexts, CashService cash, SettingsCache settings, BusinessClock clock)
    {
        _db = db;
        _contexts = contexts;
        _cash = cash;
        _settings = settings;
        _clock = clock;
    }

    /// <summary>
    /// Permission is checked before the customer is loaded. A missing customer throws
    /// NotFoundException.
    /// </summary>
    public async Task<CustomerDto> ReceivePaymentAsync(Guid customerId, AccountPaymentRequest request, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(AppPermissions.Events.CARI_TAHSILAT, ct: ct);
        ctx.Require(Galvotec.Pos.Contracts.Permission.TakePayment);

        var customer = await _db.Customers.Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == customerId, ct)
            ?? throw new NotFoundException(AppError.CUSTOMER_NOT_FOUND, customerId);

        var method = (PaymentType)request.Method;
        Guid? linkedSessionId = null;
        // Only cash payments touch the register. Other methods are recorded with no linked
        // session.
        if (method == PaymentType.Cash)
        {
            var settings = await _settings.GetAsync(_db, ct);
            // When a session is required, the cash service may open one. Otherwise only an
            // existing session for this device is used, and none is acceptable.
            var open = settings.RequireOpenCashSessionForPayment
                ? await _cash.FindOrAutoOpenForPaymentAsync(ctx, ct)
                : await _cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct);
            if (open is null && settings.RequireOpenCashSessionForPayment)
            {
                throw new DomainException(AppError.CASH_SESSION_REQUIRED_FOR_PAYMENT);
            }

            if (open is not null)
            {
                // The session is reloaded with its Movements so that AddMovement works on the
                // tracked aggregate. The movement is then saved by the same SaveChangesAsync call
                // as the payment.
                var sessionForDescription = await _db.CashRegisterSessions
                    .Include(x => x.Movements)
                    .FirstAsync(x => x.Id == open.Id, ct);
                // The movement is posted under a context that carries only the OpenShift
                // permission, with the caller's user, time and device.
                sessionForDescription.AddMovement(
                    CashMovementType.In, 
                    request.Amount, 
                    "Cari Tahsilat: " + customer.Name,
                    new OpContext(ctx.UserId, ctx.UserName, new[] { Galvotec.Pos.Contracts.Permission.OpenShift }, ctx.Now, ctx.DeviceId)
                );
                linkedSessionId = sessionForDescription.Id;
            }
        }

        // The payment record takes customer.AccountBalance after this call, so it stores the
        // balance as it stands after the payment.
        customer.ReceiveAccountPayment(request.Amount);
        var businessDate = await _clock.GetBusinessDateAsync(_db, ct);
        _db.CustomerAccountPayments.Add(new CustomerAccountPayment(
            customer.Id,
            request.Amount,
            method,
            request.Note,
            businessDate,
            linkedSessionId,
            customer.AccountBalance,
            ctx));
        _db.AddSecurityEvent(AppPermissions.Events.CARI_TAHSILAT, "Customer", customer.Id.ToString(), new { request.Amount, Method = method.ToString(), request.Note });
        // A single save commits the cash movement, customer balance, payment row and security
        // event together.
        await _db.SaveChangesAsync(ct);
        return Mapping.ToDto(customer);
    }

    public async Task<CustomerAccountStatementDto> StatementAsync(Guid customerId, DateOnly? from, DateOnly? to, CancellationToken ct, int? skip = null, int? take = null)
    {
        var ctx = await _contexts.CreateAsync(AppPermissions.Events.MUSTERI_EKSTRE, ct: ct);
        // Either ManageCustomers or TakePayment is enough to read a statement.
        if (!ctx.Has(Permission.ManageCustomers) && !ctx.Has(Galvotec.Pos.Contracts.Permission.TakePayment))
        {
            throw new PermissionDeniedException(Galvotec.Pos.Contracts.Permission.ManageCustomers);
        }

        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == customerId, ct)
            ?? throw new NotFoundException(AppError.CUSTOMER_NOT_FOUND, customerId);

        // Only OnAccount order payments for this customer count as sales. Voided ones are kept so
        // their void can appear as a separate credit.
        var salesRows = await (from p in _db.Payments.AsNoTracking()
                               join o in _db.Orders.AsNoTracking() on p.OrderId equals o.Id
                               where p.CustomerId == customerId && p.Type == PaymentType.OnAccount
                               select new
                               {
                                   p.Amount,
                                   p.CreatedAt,
                                   p.IsVoided,
                                   p.VoidedAt,
                                   p.VoidReason,
                                   p.UserName,
                                   OrderId = o.Id,
                                   OrderNo = o.OrderNo,
                                   o.BusinessDate,
                               }).ToListAsync(ct);

        var payments = await _db.CustomerAccountPayments.AsNoTracking()
            .Where(x => x.CustomerId == customerId)
            .ToListAsync(ct);

        var entryList = new List<(DateTimeOffset OccurredAt, DateOnly BusinessDate, CustomerAccountEntryKind Kind, string Description, decimal DebitPart, decimal CreditPart, Guid? SourcePaymentId, int? OrderNo, Galvotec.Pos.Contracts.PaymentType? PaymentMethod, string? ByUser)>();
        // Each sale is a debit. A void adds a matching credit at VoidedAt, with its business date
        // taken from the server's local calendar date.
        foreach (var sale in salesRows)
        {
            entryList.Add((sale.CreatedAt, sale.BusinessDate, CustomerAccountEntryKind.OrderSale, $"Sipariş #{sale.OrderNo} -  veresiye satış", sale.Amount, 0m, sale.OrderId, sale.OrderNo, null, sale.UserName));
            if (sale.IsVoided && sale.VoidedAt is { } voidedAt)
            {
                entryList.Add((voidedAt, DateOnly.FromDateTime(voidedAt.LocalDateTime), CustomerAccountEntryKind.SaleVoided, $"Sipariş #{sale.OrderNo} iptali: {sale.VoidReason}", 0m, sale.Amount, sale.OrderId, sale.OrderNo, null, null));
            }
        }

        foreach (var p in payments)
        {
            // Account payments are credits. The description gets the note only when one is
            // present.
            entryList.Add((p.CreatedAt, p.BusinessDate, CustomerAccountEntryKind.Payment, "Ödeme " + (p.Note is not null ? "• " + p.Note : ""), 0m, p.Amount, null, null, (Galvotec.Pos.Contracts.PaymentType)p.Method, p.UserName));
        }

        var entryList2 = entryList.OrderBy(e => e.OccurredAt).ToList();
        // Listed entries are those whose business date falls within from..to. Either bound may be
        // missing.
        var sameDate = entryList2.Where(e => (!from.HasValue || e.BusinessDate >= from.Value) && (!to.HasValue || e.BusinessDate <= to.Value)).ToList();

        // This sums debit minus credit over every entry from `from` onward, including entries
        // after `to`. It covers all entries when `from` is null. Example: balance 150, with 200
        // debit and 100 credit since `from`, gives a net of 100 and an opening balance of 50.
        var beforeTotalDebit = entryList2.Where(e => !from.HasValue || e.BusinessDate >= from.Value).Sum(e => e.DebitPart - e.CreditPart);
        var periodOpeningBalance = MoneyMath.Round(customer.AccountBalance - beforeTotalDebit);

        var resultEntries = new List<CustomerAccountEntryDto>();
        var running = periodOpeningBalance;
        // An opening row appears when a start date is given or when the balance is not fully
        // explained by entries. It shows a positive balance as a debit and a negative one as a
        // credit.
        if (periodOpeningBalance != 0m || from.HasValue)
        {
            resultEntries.Add(new CustomerAccountEntryDto(sameDate.Count > 0 ? sameDate[0].OccurredAt : DateTimeOffset.Now, CustomerAccountEntryKind.OpeningBalance, from.HasValue ? $"{from:yyyy-MM-dd} başı devreden bakiye" : "Açılış bakiyesi", periodOpeningBalance > 0 ? periodOpeningBalance : 0m, periodOpeningBalance < 0 ? -periodOpeningBalance : 0m, periodOpeningBalance, null, null, null, null));
        }

        foreach (var e in sameDate)
        {
            // The running balance is rounded at each step. It starts from the opening balance, so
            // it runs up to the balance as of `to`.
            running = MoneyMath.Round(running + e.DebitPart - e.CreditPart);
            resultEntries.Add(new CustomerAccountEntryDto(e.OccurredAt, e.Kind, e.Description, e.DebitPart, e.CreditPart, running, e.SourcePaymentId, e.OrderNo, e.PaymentMethod, e.ByUser));
        }

        // The total includes the opening row.
        var total = resultEntries.Count;
        var safeSkip = Math.Max(0, skip ?? 0);
        // A negative skip becomes 0. A null take returns everything, and any other take is clamped
        // to 1..500.
        var safeTake = take is null ? int.MaxValue : Math.Clamp(take.Value, 1, 500);
        // Example: total 12, skip 10, take 5 returns 2 entries. The final flag is then 12 < 12,
        // which is false, so no further page is reported.
        var pageEntries = safeSkip == 0 && safeTake >= total ? resultEntries : resultEntries.Skip(safeSkip).Take(safeTake).ToList();

        return new CustomerAccountStatementDto(customer.Id, customer.Name, customer.IsAccountEnabled, customer.CreditLimit, customer.AccountBalance, from, to, periodOpeningBalance, pageEntries, total, safeSkip + pageEntries.Count < total);
    }
}
