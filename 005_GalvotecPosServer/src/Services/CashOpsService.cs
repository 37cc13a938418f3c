/*
 * Handles money leaving the cash registers and the records kept around it: withdrawals and how
 * they are settled, supplier payments and their reversals, owner draws and their reversals, and
 * the setup of registers and owner accounts. Write methods that move cash load a tracked session
 * through LoadOpenAsync, which refuses a missing or closed session, let that session entity add
 * the movement, and then call SaveChangesAsync once so the movement and its related rows are
 * written together. The approval limit is a JSON setting written by SaveWithdrawalSettingsAsync
 * and read by ApprovalLimitAsync before each withdrawal, extra or cash supplier payment. Reports
 * get their business-date range from RangeAsync and filter partly in the query and partly in
 * memory.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    /// <summary>
    /// Key of the IntegrationSettings row that holds the serialized Policy.
    /// SaveWithdrawalSettingsAsync writes it and ApprovalLimitAsync reads it.
    /// </summary>
    public const string WithdrawalSettingsKey = "cash.withdrawal-settings";
    /// <summary>
    /// DefaultOwnerAccountAsync matches this name exactly when an owner draw passes Guid.Empty as
    /// its account; if no account has this name, the draw is refused.
    /// </summary>
    public const string DefaultOwnerAccountName = "Patron";

    /// <summary>
    /// One context serves every method. Rows loaded tracked, such as sessions, supplier payments
    /// and the settings row, are written by the single SaveChangesAsync at the end of each write
    /// method.
    /// </summary>
    private readonly PosDbContext _db;
    private readonly OpContextFactory _contexts;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;
    /// <summary>
    /// Gives the session view returned after writes and finds the device's open session, which is
    /// used as a fallback when the original session is closed.
    /// </summary>
    private readonly CashService _cash;
    public CashOpsService(PosDbContext db, OpContextFactory contexts, BusinessClock clock, SettingsCache settings, CashService cash)
    { _db = db; _contexts = contexts; _clock = clock; _settings = settings; _cash = cash; }

    // ---------------- Kasa çekmece hareketi: çıkan para ----------------
    public async Task<CashSessionDto> AddWithdrawalAsync(Guid sessionId, CashWithdrawalRequest r, CancellationToken ct)
    {
        // The context supplies the user, device and time that the session puts on the new
        // movement.
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        var s = await LoadOpenAsync(sessionId, ct);
        // The limit is null when no positive limit is configured. AddWithdrawal decides how the
        // limit applies.
        s.AddWithdrawal(r.Amount, r.Category, r.ReceivedByUserId, r.ReceivedByName, r.Note,
            await ApprovalLimitAsync(ct), ctx);
        // The movement was added to the tracked session, so this save is what stores it.
        await _db.SaveChangesAsync(ct);
        // The session is read again after the save so the returned view includes the new
        // withdrawal.
        return await _cash.GetAsync(sessionId, ct);
    }

    /// <summary>
    /// Withdrawals not yet settled, oldest first: the first withdrawal movement of each (extras and
    /// supplier payments carry a reference and are not withdrawals of their own).
    /// </summary>
    public async Task<IReadOnlyList<OpenCashWithdrawalDto>> OpenWithdrawalsAsync(CancellationToken ct)
    {
        // The returned context is not used; this call only checks the permission.
        await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        // A withdrawal counts as open while no settlement row points at it. Oldest first, so the
        // one waiting longest comes first.
        return await (from m in _db.CashMovements.AsNoTracking()
                      join x in _db.CashRegisterSessions.AsNoTracking() on m.CashRegisterSessionId equals x.Id
                      where m.Purpose == CashMovementPurpose.Withdrawal && m.RefId == null
                            && !_db.CashWithdrawalSettlements.Any(w => w.WithdrawalMovementId == m.Id)
                      orderby m.CreatedAt
                      select new OpenCashWithdrawalDto(m.Id, x.Id, x.RegisterName, m.CreatedAt, m.UserName,
                          m.ReceivedByName ?? string.Empty, m.PurposeDetail ?? string.Empty, m.Amount))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Closes a withdrawal with what was spent: money not spent comes back into the register,
    /// spending above the amount goes out as an extra (under the approval limit). Both are booked
    /// in the withdrawal's session when it is still open, else in this device's open session.
    /// </summary>
    public async Task<OpenCashWithdrawalSettledDto> SettleWithdrawalAsync(
        Guid movementId, CashWithdrawalSettleRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        // Zero is allowed and means the whole withdrawal comes back into the register.
        if (r.SpentAmount < 0) throw new DomainException(aua.ezu.cC());
        // Loaded untracked because the original movement is never changed; it is only passed on as
        // the reference for a return or an extra.
        var m = await _db.CashMovements.AsNoTracking().FirstOrDefaultAsync(x => x.Id == movementId, ct)
                ?? throw new DomainException(aua.ezu.cv());
        // A movement with a RefId is itself a return, an extra or a supplier payment, so it is
        // refused with the same error as a missing id.
        if (m.Purpose != CashMovementPurpose.Withdrawal || m.RefId != null)
            throw new DomainException(aua.ezu.cv());
        // A withdrawal can have only one settlement; a second attempt is refused here before
        // anything is computed.
        if (await IsSettledAsync(movementId, ct))
            throw new DomainException(aua.ezu.cY());

        // Rounding happens first, so returned and extra are worked out from the rounded figure.
        var spent = MoneyMath.Round(r.SpentAmount);
        // At most one of returned and extra is non-zero. For a 500 withdrawal: spent 420 gives
        // returned 80 and extra 0; spent 560 gives returned 0 and extra 60; spent 500 gives 0 for
        // both.
        var returned = spent < m.Amount ? m.Amount - spent : 0m;
        var extra = spent > m.Amount ? spent - m.Amount : 0m;
        Guid? settlementMovementId = null;
        // An exact spend moves no cash, and the settlement is stored with no movement id.
        if (returned > 0 || extra > 0)
        {
            // FirstAsync throws if the withdrawal's session row no longer exists.
            var origin = await _db.CashRegisterSessions.AsNoTracking().FirstAsync(x => x.Id == m.CashRegisterSessionId, ct);
            // The original session is used while it is open. Otherwise the device's open session
            // is used, and the settlement fails if this device has none.
            var sessionId = origin.Status == CashSessionStatus.Open
                ? origin.Id
                : (await _cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct))?.Id
                  ?? throw new DomainException(aua.ezu.aaK());
            var s = await LoadOpenAsync(sessionId, ct);
            // Exactly one movement is added. Only the extra is checked against the approval limit,
            // because a return brings money in.
            settlementMovementId = (returned > 0
                ? s.AddWithdrawalReturn(returned, m, ctx)
                : s.AddWithdrawalExtra(extra, m, await ApprovalLimitAsync(ct), ctx)).Id;
        }

        // This row is what closes the withdrawal for OpenWithdrawalsAsync and the report.
        _db.CashWithdrawalSettlements.Add(new CashWithdrawalSettlement(movementId, spent, returned, extra,
            settlementMovementId, ctx.UserId, ctx.UserName, ctx.Now, r.Note, null));
        // One save writes both the settlement row and any movement added to the session.
        await _db.SaveChangesAsync(ct);
        return new OpenCashWithdrawalSettledDto(movementId, spent, returned, extra);
    }

    /// <summary>
    /// Used as a check before settling. OpenWithdrawalsAsync and the report run the same test
    /// inside their queries.
    /// </summary>
    private Task<bool> IsSettledAsync(Guid id, CancellationToken ct)
        => _db.CashWithdrawalSettlements.AnyAsync(x => x.WithdrawalMovementId == id, ct);

    /// <summary>
    /// Withdrawals of the range's business days with their settlement, newest first; user matches
    /// who entered or received it, category the withdrawal's category.
    /// </summary>
    public async Task<CashWithdrawalReportDto> WithdrawalReportAsync(
        DateOnly? from, DateOnly? to, string? user, string? category,
        CashWithdrawalState? state, CancellationToken ct)
    {
        await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        // Missing bounds default to the first recorded business day and today's business date.
        var (f, t) = await RangeAsync(from, to, ct);
        // The range uses the session's business date, not the movement's CreatedAt. The settlement
        // comes from a correlated lookup and is null while the withdrawal is open.
        var rows = await (from m in _db.CashMovements.AsNoTracking()
                          join x in _db.CashRegisterSessions.AsNoTracking() on m.CashRegisterSessionId equals x.Id
                          where m.Purpose == CashMovementPurpose.Withdrawal && m.RefId == null
                                && x.BusinessDate >= f && x.BusinessDate <= t
                          orderby x.BusinessDate descending, m.CreatedAt descending
                          select new
                          {
                              m, x.BusinessDate, x.RegisterName,
                              w = _db.CashWithdrawalSettlements.FirstOrDefault(w => w.WithdrawalMovementId == m.Id),
                          })
            .ToListAsync(ct);

        // The user, category and state filters run in memory over every withdrawal in the range.
        // The user filter is a case-insensitive substring match on either the entering or the
        // receiving name. The category must equal PurposeDetail, ignoring case. The note shown is
        // the settlement's note when there is one, otherwise the withdrawal's note.
        var list = rows
            .Where(r => string.IsNullOrWhiteSpace(user)
                        || r.m.UserName.Contains(user.Trim(), StringComparison.OrdinalIgnoreCase)
                        || (r.m.ReceivedByName ?? string.Empty).Contains(user.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(r => string.IsNullOrWhiteSpace(category)
                        || string.Equals(r.m.PurposeDetail, category.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(r => new CashWithdrawalReportRowDto(r.m.Id, r.BusinessDate, r.m.CreatedAt, r.RegisterName,
                r.m.UserName, r.m.ReceivedByName ?? string.Empty, r.m.PurposeDetail ?? string.Empty, r.m.Amount,
                r.w?.SpentAmount, r.w?.ReturnedAmount ?? 0m, r.w?.ExtraAmount ?? 0m,
                r.w is null ? CashWithdrawalState.Open : CashWithdrawalState.Closed,
                r.m.ApprovedByName ?? aua.ezu.cL(), r.w?.ReceiptFile ?? string.Empty, r.w?.ClosedAt,
                r.w?.ClosedByName ?? string.Empty, r.w?.Note ?? r.m.Note ?? string.Empty))
            .Where(r => state is null || r.State == state)
            .ToList();

        // The currency code comes from the cached settings, not from the movements.
        var currency = (await _settings.GetAsync(_db, ct)).CurrencyCode;
        // Totals cover the filtered rows only. Open rows add 0 to spent. Extras are not summed, so
        // withdrawn minus spent equals returned only when no extras exist.
        return new CashWithdrawalReportDto(currency, f, t, list.Count(r => r.State == CashWithdrawalState.Open),
            list.Sum(r => r.Withdrawn), list.Sum(r => r.Spent ?? 0m), list.Sum(r => r.Returned), list);
    }

    // ---------------- Çıkanlar ayarı: onay eşiği ----------------

    public async Task<CashWithdrawalSettingsDto> GetWithdrawalSettingsAsync(CancellationToken ct)
        => new(await ApprovalLimitAsync(ct));

    /// <summary>
    /// Saves the approval limit as JSON under WithdrawalSettingsKey, with a security event holding
    /// the old and new value.
    /// </summary>
    public async Task<CashWithdrawalSettingsDto> SaveWithdrawalSettingsAsync(
        CashWithdrawalSettingsRequest r, CancellationToken ct)
    {
        // This needs the settings-write permission, not the cash-payment permission used by the
        // other withdrawal calls.
        var ctx = await _contexts.CreateAsync(PermissionKeys.SettingsWrite, false, ct);
        // Loaded tracked so that Set on an existing row is saved.
        var row = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == WithdrawalSettingsKey, ct);
        // The value is stored as given. A null, zero or negative limit is saved, but
        // ApprovalLimitAsync reads it as no limit.
        var json = JsonSerializer.Serialize(new Policy(r.ApprovalLimit));
        // Taken before the row is overwritten so the audit holds the previous JSON. It is null on
        // the first save.
        var oldValue = row?.ValueJson;
        if (row is null) _db.IntegrationSettings.Add(new IntegrationSetting(WithdrawalSettingsKey, json, ctx.Now, ctx.UserName));
        else row.Set(json, ctx.Now, ctx.UserName);
        // The audit event goes into the same context and is written by the same save as the
        // setting.
        _db.AddSecurityEvent(AuditActions.Settings, "Setting", WithdrawalSettingsKey, new { Old = oldValue, New = json, ctx.UserName });
        await _db.SaveChangesAsync(ct);
        // The setting is read back, so a saved limit of 0 comes back as null, which is what later
        // requests will actually use.
        return await GetWithdrawalSettingsAsync(ct);
    }

    // ---------------- Tedarikçi ödemeleri ----------------

    /// <summary>
    /// Reverses a supplier payment with a negative payment; a cash payment's money comes back into
    /// this device's open register. A reversal, or a payment already reversed, is refused.
    /// </summary>
    public async Task<SupplierPaymentDto> ReverseSupplierPaymentAsync(Guid paymentId, CancellationToken ct)
    {
        // Reversing a payment needs the reverse permission, not the cash-payment permission.
        var ctx = await _contexts.CreateAsync(PermissionKeys.TellerOpsReverse, false, ct);
        var pay = await _db.SupplierPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct)
                  ?? throw new DomainException("CouldNotFindTargetRecord");
        // Any payment whose ReversalOfId points here means the payment has already been reversed.
        if (await _db.SupplierPayments.AnyAsync(p => p.ReversalOfId == paymentId, ct))
            throw new DomainException("supplier_payment_not_reversible");
        // reversal.Id is used below before the reversal is added to the context, so the id already
        // exists on the new object.
        var reversal = SupplierPayment.ReversalOf(pay, ctx);
        // Only cash payments carry a CashMovementId. A bank payment is reversed with no register
        // movement.
        if (pay.CashMovementId is { } movementId)
        {
            // The money comes back into this device's open session, whatever register paid it out.
            // Without an open session the reversal fails before anything is saved.
            var session = await OpenSessionHereAsync(ctx, ct);
            var movement = session.AddSupplierPaymentReversal(pay.Amount, pay.SupplierName, pay.DocumentCode, movementId, reversal.Id, ctx);
            // Links the reversal payment to the cash movement that returns the money.
            reversal.LinkReversalCash(movement.Id);
        }

        // Added after the cash movement so one save writes both.
        _db.SupplierPayments.Add(reversal);
        await _db.SaveChangesAsync(ct);
        // The returned remainders include the new negative amount, so the balances go up again by
        // the reversed sum.
        return await PaymentDtoAsync(reversal, ct);
    }

    /// <summary>Payments of one supplier (or all), newest first.</summary>
    public async Task<IReadOnlyList<SupplierPaymentRowDto>> ListSupplierPaymentsAsync(Guid? supplierId, CancellationToken ct)
    {
        var q = _db.SupplierPayments.AsNoTracking();
        // With no supplier id, the payments of all suppliers are listed.
        if (supplierId is { } sid) q = q.Where(p => p.SupplierId == sid);
        // Each row gets two flags from subqueries: reversed when any payment names it in
        // ReversalOfId, and whether a BusinessDays row exists for its business date.
        return await q.OrderByDescending(p => p.BusinessDate).ThenByDescending(p => p.PaidAt)
            .Select(p => new SupplierPaymentRowDto(p.Id, p.BusinessDate, p.SupplierId, p.SupplierName, p.DocumentCode,
                p.Amount, p.Method, p.PaidAt, p.UserName,
                _db.SupplierPayments.Any(x => x.ReversalOfId == p.Id),
                _db.BusinessDays.Any(d => d.Date == p.BusinessDate)))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Debt is the gross total of posted purchase documents less posted supplier returns; paid is
    /// every payment (reversals count negative). Suppliers with neither are left out.
    /// </summary>
    public async Task<IReadOnlyList<SupplierBalanceDto>> SupplierBalancesAsync(CancellationToken ct)
    {
        // Passing null gets the debts of every supplier.
        var debts = await DebtsAsync(null, ct);
        // Payments with no supplier are left out. Reversals are negative, so each one cancels its
        // payment in the total.
        var paid = await _db.SupplierPayments.AsNoTracking().Where(p => p.SupplierId != null)
            .GroupBy(p => p.SupplierId!.Value)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.Amount) })
            .ToDictionaryAsync(x => x.SupplierId, x => x.Total, ct);
        // Every supplier is listed here; those with no documents or payments are dropped by the
        // filter below.
        var suppliers = await _db.Suppliers.AsNoTracking().OrderBy(s => s.Name)
            .Select(s => new { s.Id, s.Name }).ToListAsync(ct);

        // Ordered by what is still owed, largest first.
        return suppliers.Select(s =>
        {
            // TryGetValue leaves 0 when the supplier has no posted documents or no payments.
            debts.TryGetValue(s.Id, out var d);
            paid.TryGetValue(s.Id, out var p);
            // Remaining is debt minus paid: debt 1000 and paid 400 gives 600. Remaining turns
            // negative if payments exceed the debt.
            return new SupplierBalanceDto(s.Id, s.Name, d, p, d - p);
        }).Where(b => b.Debt != decimal.Zero || b.Paid != decimal.Zero)
          .OrderByDescending(b => b.Remaining).ToList();
    }

    /// <summary>Debt per supplier from posted purchases less posted returns.</summary>
    private async Task<Dictionary<Guid, decimal>> DebtsAsync(Guid? supplierId, CancellationToken ct)
        => await _db.StockDocuments.AsNoTracking()
            .Where(d => d.SupplierId != null && (supplierId == null || d.SupplierId == supplierId)
                        && d.Status == Core.Inventory.StockDocumentStatus.Posted
                        && (d.Type == Core.Inventory.StockDocumentType.Purchase || d.Type == Core.Inventory.StockDocumentType.SupplierReturn))
            .GroupBy(d => d.SupplierId!.Value)
            .Select(g => new
            {
                SupplierId = g.Key,
                Total = g.Sum(d => d.Type == Core.Inventory.StockDocumentType.Purchase ? d.GrossTotal : -d.GrossTotal),
            })
            .ToDictionaryAsync(x => x.SupplierId, x => x.Total, ct);

    /// <summary>
    /// Works out balances after the save, so they already include this payment.
    /// </summary>
    private async Task<SupplierPaymentDto> PaymentDtoAsync(SupplierPayment pay, CancellationToken ct)
    {
        // Stays null for payments made on account with no document, or when the document row is
        // not found.
        decimal? documentRemaining = null;
        if (pay.DocumentId is { } documentId
            && await _db.StockDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == documentId, ct) is { } document)
        {
            // Document remaining is the gross total minus every payment linked to the document,
            // reversals included: gross 1000 with payments 400 and 300 leaves 300.
            documentRemaining = document.GrossTotal - await _db.SupplierPayments.AsNoTracking()
                .Where(p => p.DocumentId == documentId).SumAsync(p => p.Amount, ct);
        }

        decimal? supplierRemaining = null;
        if (pay.SupplierId is { } supplierId)
        {
            // GetValueOrDefault gives 0 when the supplier has no posted purchase or return.
            var debt = (await DebtsAsync(supplierId, ct)).GetValueOrDefault(supplierId);
            supplierRemaining = debt - await _db.SupplierPayments.AsNoTracking()
                .Where(p => p.SupplierId == supplierId).SumAsync(p => p.Amount, ct);
        }

        return new SupplierPaymentDto(pay.Id, pay.SupplierId, pay.SupplierName, pay.DocumentId, pay.DocumentCode,
            pay.Amount, pay.Method, pay.PaidAt, pay.UserName, pay.CashMovementId, documentRemaining, supplierRemaining);
    }

    /// <summary>The register session open on this device; cash cannot move without one.</summary>
    private async Task<Core.Cash.CashRegisterSession> OpenSessionHereAsync(Galvotec.Pos.Core.Security.OpContext ctx, CancellationToken ct)
    {
        // The session found is then loaded again through LoadOpenAsync, so the tracked entity gets
        // the movement and the open status is checked once more.
        var open = await _cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct) ?? throw new DomainException(aua.ezu.aaK());
        return await LoadOpenAsync(open.Id, ct);
    }

    // ---------------- Sahip payı ----------------

    public async Task<CashSessionDto> AddOwnerDrawAsync(Guid sessionId, OwnerDrawRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        var s = await LoadOpenAsync(sessionId, ct);
        // Guid.Empty selects the default account; any other id must exist or the draw is refused.
        var account = r.OwnerAccountId != Guid.Empty
            ? await _db.OwnerAccounts.FindAsync([r.OwnerAccountId], ct)
                ?? throw new DomainException(aua.ezu.tg())
            : await DefaultOwnerAccountAsync(ct);
        // The session entity builds the draw movement from the account; the account's active flag
        // is not checked here.
        s.AddOwnerDraw(r.Amount, account, r.Note, ctx);
        await _db.SaveChangesAsync(ct);
        return await _cash.GetAsync(sessionId, ct);
    }

    /// <summary>
    /// Matches the exact stored name.
    /// </summary>
    private async Task<OwnerAccount> DefaultOwnerAccountAsync(CancellationToken ct)
        => await _db.OwnerAccounts.FirstOrDefaultAsync(a => a.Name == DefaultOwnerAccountName, ct)
           ?? throw new DomainException("DefaultOwnerAccountMissing");

    /// <summary>
    /// Lists owner draws in the range, newest first, with the reversal of each draw when one
    /// exists. A draw's business day and register are those of its cash session.
    /// </summary>
    public async Task<OwnerDrawReportDto> OwnerReportAsync(
        DateOnly? from, DateOnly? to, Guid? registerId, Guid? accountId, CancellationToken ct)
    {
        // Both bounds follow the same defaults as the withdrawal report.
        var (f, t) = await RangeAsync(from, to, ct);
        // The register and account filters apply only when given. The date filter uses the
        // session's business date.
        var draws = await (from m in _db.CashMovements.AsNoTracking()
                           join x in _db.CashRegisterSessions.AsNoTracking() on m.CashRegisterSessionId equals x.Id
                           where m.Purpose == CashMovementPurpose.OwnerDraw
                                 && x.BusinessDate >= f && x.BusinessDate <= t
                                 && (registerId == null || x.RegisterId == registerId)
                                 && (accountId == null || m.OwnerAccountId == accountId)
                           orderby m.CreatedAt descending
                           select new { m, x.BusinessDate, x.RegisterName })
            .ToListAsync(ct);

        // Cast to Guid? so Contains can be compared with the nullable ReversalOfMovementId.
        var ids = draws.Select(d => (Guid?)d.m.Id).ToList();
        // Reversals point at their draw; a draw has at most one.
        var reversals = (await _db.CashMovements.AsNoTracking()
                .Where(m => m.Purpose == CashMovementPurpose.OwnerDrawReversal && ids.Contains(m.ReversalOfMovementId))
                .ToListAsync(ct))
            .GroupBy(m => m.ReversalOfMovementId!.Value)
            .ToDictionary(g => g.Key, g => g.First());
        // Draws with no reversal get null, which OwnerDrawRow turns into a row that is not
        // reversed.
        var rows = draws
            .Select(d => OwnerDrawRow(d.m, d.BusinessDate, d.RegisterName, reversals.GetValueOrDefault(d.m.Id)))
            .ToList();

        // Per-account totals leave out reversed draws. The name comes from the first row of each
        // group.
        var accounts = rows
            .Where(r => !r.IsReversed).GroupBy(r => r.AccountId).Select(g => new OwnerDrawAccountTotalDto(
                g.Key, g.First().AccountName, g.Sum(r => r.Amount)))
            .OrderByDescending(a => a.Net)
            .ToList();

        // Gross includes reversed draws and net takes them off: draws of 200, 150 and 50 with the
        // 150 reversed give gross 400, reversed 150 and net 250.
        var gross = rows.Sum(r => r.Amount);
        var reversed = rows.Where(r => r.IsReversed).Sum(r => r.Amount);
        var currency = (await _settings.GetAsync(_db, ct)).CurrencyCode;
        return new OwnerDrawReportDto(currency, f, t, gross, reversed, gross - reversed, accounts, rows);
    }

    /// <summary>
    /// Reverses an owner draw with a reversal movement in the draw's session when it is still
    /// open, else in this device's open session. The draw stays as it is; a reversed draw is refused.
    /// </summary>
    public async Task<OwnerDrawRowDto> ReverseOwnerDrawAsync(Guid movementId, CancellationToken ct)
    {
        // Loaded untracked because the draw itself is only read.
        var m = await _db.CashMovements.AsNoTracking().FirstOrDefaultAsync(x => x.Id == movementId, ct);
        // A missing id and a movement of another purpose get the same error.
        if (m is not { Purpose: CashMovementPurpose.OwnerDraw })
            throw new DomainException(aua.ezu.aaX());
        // Any movement that points at this draw counts as its reversal.
        if (await _db.CashMovements.AnyAsync(x => x.ReversalOfMovementId == movementId, ct))
            throw new DomainException("AlreadyReversed");
        // The permission is checked only after the draw is validated, so an unknown id fails first
        // with the draw error.
        var ctx = await _contexts.CreateAsync(PermissionKeys.TellerOpsReverse, false, ct);
        var origin = await _db.CashRegisterSessions.AsNoTracking().FirstAsync(x => x.Id == m.CashRegisterSessionId, ct);
        // Same session choice as in settlement: the draw's own session if it is still open,
        // otherwise this device's open session.
        var sessionId = origin.Status == CashSessionStatus.Open
            ? origin.Id
            : (await _cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct))?.Id
              ?? throw new DomainException(aua.ezu.aaK());
        var session = await LoadOpenAsync(sessionId, ct);
        // The reversal gets the original draw so it can point back to it through
        // ReversalOfMovementId.
        var reversal = session.AddOwnerDrawReversal(m, ctx);
        await _db.SaveChangesAsync(ct);
        // The row keeps the draw's original business date and register and shows the new reversal
        // as done.
        return OwnerDrawRow(m, origin.BusinessDate, origin.RegisterName, reversal);
    }

    /// <summary>
    /// Resolves a report range in which both bounds are set and the end is not before the start.
    /// </summary>
    private async Task<(DateOnly From, DateOnly To)> RangeAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var f = from;
        var today = await _clock.GetBusinessDateAsync(_db, ct);
        // With no start date, the earliest recorded business day is used; it fails when no days
        // exist or the earliest is after today.
        if (f is null)
        {
            var oldest = await _db.BusinessDays.OrderBy(d => d.Date)
                .Select(d => (DateOnly?)d.Date).FirstOrDefaultAsync(ct);
            if (oldest is not { } first || first > today) throw new DomainException(aua.ezu.cE());
            f = first;
        }
        // The end defaults to today's business date from the clock, not the system date.
        var t = to ?? today;
        // A range from the 10th to the 5th is refused; equal dates give a one-day range.
        if (t < f) throw new DomainException(aua.ezu.cF());
        return (f.Value, t);
    }

    public async Task<IReadOnlyList<CashRegisterDto>> RegistersAsync(CancellationToken ct)
    {
        await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        // Device names are looked up in memory. A register with no device, or a device that is no
        // longer present, shows an empty name.
        var devices = await _db.Devices.AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Name, ct);
        return (await _db.CashRegisters.AsNoTracking().OrderBy(r => r.SortOrder).ThenBy(r => r.Name).ToListAsync(ct))
            .Select(r => new CashRegisterDto(r.Id, r.Name, r.DeviceId,
                r.DeviceId is { } device && devices.TryGetValue(device, out var name) ? name : string.Empty, r.IsActive, r.SortOrder))
            .ToList();
    }

    public async Task<IReadOnlyList<CashRegisterDto>> SaveRegisterAsync(Guid? id, CashRegisterRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        if (string.IsNullOrWhiteSpace(r.Name)) throw new DomainException(aua.ezu.aaW());
        var label = r.Name.Trim();
        // The trimmed name must be unique. For a new register id is null, so every existing
        // register is compared.
        if (await _db.CashRegisters.AnyAsync(x => x.Id != id && x.Name == label, ct)) throw new DomainException(aua.ezu.cM());
        var row = id is null ? _db.CashRegisters.Add(new CashRegister(label, r.DeviceId, r.SortOrder)).Entity
            : await _db.CashRegisters.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new DomainException(aua.ezu.cW());
        // Only updates are audited, with the old and new values. New registers get no audit entry.
        if (id is not null)
        {
            // Snapshot taken before Update so the audit can show the old values.
            var old = new { row.Name, row.DeviceId, row.IsActive, row.SortOrder };
            row.Update(label, r.DeviceId, r.IsActive, r.SortOrder);
            _db.AddSecurityEvent(AuditActions.CashRegisterUpdated, nameof(CashRegister), row.Id.ToString(),
                new { Old = old, New = new { row.Name, row.DeviceId, row.IsActive, row.SortOrder }, ctx.UserName });
        }
        // The whole register list is returned, so the caller sees the new order.
        await _db.SaveChangesAsync(ct); return await RegistersAsync(ct);
    }

    public async Task<IReadOnlyList<OwnerAccountDto>> OwnerAccountsAsync(CancellationToken ct)
    {
        // Sorted by Kind first, then by name within each kind.
        var ctx = await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        return (await _db.OwnerAccounts.AsNoTracking().OrderBy(a => a.Kind).ThenBy(a => a.Name).ToListAsync(ct))
            .Select(a => new OwnerAccountDto(a.Id, a.Name, a.Kind, a.IsActive)).ToList();
    }

    public async Task<IReadOnlyList<OwnerAccountDto>> SaveOwnerAccountAsync(Guid? id, OwnerAccountRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        // Enum.IsDefined refuses numeric values that have no named member.
        if (!Enum.IsDefined(r.Kind)) throw new DomainException(aua.ezu.cN());
        var label = string.IsNullOrWhiteSpace(r.Name) ? throw new DomainException(aua.ezu.cO()) : r.Name.Trim();
        // Same uniqueness rule as registers: the trimmed name must not belong to another account.
        if (await _db.OwnerAccounts.AnyAsync(x => x.Id != id && x.Name == label, ct)) throw new DomainException(aua.ezu.cP());
        var row = id is null ? _db.OwnerAccounts.Add(new OwnerAccount(label, r.Kind)).Entity
            : await _db.OwnerAccounts.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new DomainException(aua.ezu.cX());
        // New accounts are not audited. The constructor takes no active flag, so an account
        // requested as inactive is turned off with Update straight away.
        if (id is null)
        {
            if (!r.IsActive) row.Update(label, r.Kind, false);
        }
        else
        {
            // Snapshot of the old values for the audit record.
            var old = new { row.Name, row.Kind, row.IsActive };
            row.Update(label, r.Kind, r.IsActive);
            _db.AddSecurityEvent(AuditActions.OwnerAccountUpdated, nameof(OwnerAccount), row.Id.ToString(),
                new { Old = old, New = new { row.Name, row.Kind, row.IsActive }, ctx.UserName });
        }
        await _db.SaveChangesAsync(ct); return await OwnerAccountsAsync(ct);
    }

    /// <summary>
    /// A missing approver or account name falls back to the same value the withdrawal report uses
    /// for a missing approver.
    /// </summary>
    private static OwnerDrawRowDto OwnerDrawRow(CashMovement m, DateOnly businessDate, string? registerName, CashMovement? reversal)
        => new(m.Id, businessDate, m.CreatedAt, registerName ?? string.Empty, m.UserName, m.ApprovedByName ?? aua.ezu.cL(),
            m.OwnerAccountId, m.OwnerAccountName ?? aua.ezu.cL(), m.Amount, reversal is not null, reversal?.CreatedAt,
            reversal?.UserName ?? string.Empty, m.Note ?? string.Empty);

    /// <summary>
    /// Gives the limit passed to the session methods, or null for no limit.
    /// </summary>
    private async Task<decimal?> ApprovalLimitAsync(CancellationToken ct)
    {
        var row = await _db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == WithdrawalSettingsKey, ct);
        // No row gives null; {"ApprovalLimit":250} gives 250.
        var limit = row is null ? null : JsonSerializer.Deserialize<Policy>(row.ValueJson)?.ApprovalLimit;
        // Only a positive limit counts; 0 or a negative value becomes null.
        return limit is > 0 ? limit : null;
    }

    /// <summary>
    /// Pays a supplier, for one purchase document or on account. The payment may not exceed what
    /// the document (or the supplier) still owes. A cash payment leaves this device's open
    /// register, under the withdrawal approval limit; a bank payment moves no cash.
    /// </summary>
    public async Task<SupplierPaymentDto> PaySupplierAsync(SupplierPaymentRequest r, CancellationToken ct)
    {
        // Checked before the context is created, so a zero or negative amount is refused without a
        // permission check.
        if (r.Amount <= 0) throw new DomainException("AmountMustBeGreaterThanZero");
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        // A given supplier id must exist; a given document id must exist too.
        var supplier = r.SupplierId is { } sid
            ? await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sid, ct) ?? throw new DomainException(aua.ezu.cm())
            : null;
        var document = r.DocumentId is { } did
            ? await _db.StockDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == did, ct) ?? throw new DomainException("CouldNotFindTargetRecord")
            : null;
        // A document must be a posted purchase, and when a supplier is also given it must be that
        // document's supplier.
        if (document is not null && (document.Type != Core.Inventory.StockDocumentType.Purchase
                                     || document.Status != Core.Inventory.StockDocumentStatus.Posted
                                     || supplier is not null && document.SupplierId != supplier.Id))
            throw new DomainException(ErrorCodes.ValidationFailed);
        // The supplier id comes from the document when none is given, and stays null if the
        // document has none.
        var supplierId = supplier?.Id ?? document?.SupplierId;
        var name = supplier?.Name ?? document?.SupplierName ?? throw new DomainException(aua.ezu.cm());
        // The invoice number is used when present, otherwise the document number in invariant
        // culture.
        var documentCode = document is null ? null : document.InvoiceNo ?? document.No.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // With 1000 owed and 400 paid, up to 600 is accepted.
        decimal owed;
        // A document payment is checked against the document's balance only. A payment on account
        // is checked against the supplier's whole balance. With neither a document nor a supplier,
        // the payment is refused.
        if (document is not null)
            owed = document.GrossTotal - await _db.SupplierPayments.AsNoTracking().Where(p => p.DocumentId == document.Id).SumAsync(p => p.Amount, ct);
        else if (supplierId is { } id)
            owed = (await DebtsAsync(id, ct)).GetValueOrDefault(id)
                   - await _db.SupplierPayments.AsNoTracking().Where(p => p.SupplierId == id).SumAsync(p => p.Amount, ct);
        else
            throw new DomainException(aua.ezu.cm());
        // Paying the exact remainder is allowed; only a larger amount is refused.
        if (r.Amount > owed)
            throw new DomainException("ThePaymentAmountMakesTheBalanceNegative");

        // Starts with the clock's business date; LinkCash below sets it to the paying session's
        // business date.
        var pay = new SupplierPayment(supplierId, name, document?.Id, documentCode, r.Amount, r.Method,
            await _clock.GetBusinessDateAsync(_db, ct), r.Note, ctx);
        // Only cash moves register money. Bank payments are saved without a session.
        if (r.Method == SupplierPaymentMethod.Cash)
        {
            var session = await OpenSessionHereAsync(ctx, ct);
            // The movement is checked against the approval limit and refers to the payment through
            // pay.Id.
            var movement = session.AddSupplierPayment(pay.Amount, name, documentCode, pay.Id, await ApprovalLimitAsync(ct), ctx);
            pay.LinkCash(movement.Id, session.BusinessDate);
        }

        // Added last so one save writes the payment together with its cash movement.
        _db.SupplierPayments.Add(pay);
        await _db.SaveChangesAsync(ct);
        return await PaymentDtoAsync(pay, ct);
    }

    /// <summary>
    /// Loads the session tracked, because the callers add movements to it and then save.
    /// </summary>
    private async Task<Core.Cash.CashRegisterSession> LoadOpenAsync(Guid id, CancellationToken ct)
    {
        var s = await _db.CashRegisterSessions.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new DomainException(aua.ezu.ab());
        // A closed session cannot take new movements.
        if (s.Status != CashSessionStatus.Open) throw new DomainException(aua.ezu.aaP());
        return s;
    }

    /// <summary>
    /// The property name is the key in the stored JSON, so renaming it would stop existing settings
    /// from being read.
    /// </summary>
    private sealed record Policy(decimal? ApprovalLimit);
}
