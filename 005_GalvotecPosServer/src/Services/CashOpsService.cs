using System.Text.Json;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    public const string WithdrawalSettingsKey = "cash.withdrawal-settings";
    public const string DefaultOwnerAccountName = "Patron";

    private readonly PosDbContext _db;
    private readonly OpContextFactory _contexts;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;
    private readonly CashService _cash;
    public CashOpsService(PosDbContext db, OpContextFactory contexts, BusinessClock clock, SettingsCache settings, CashService cash)
    { _db = db; _contexts = contexts; _clock = clock; _settings = settings; _cash = cash; }

    // ---------------- Kasa çekmece hareketi: çıkan para ----------------
    public async Task<CashSessionDto> AddWithdrawalAsync(Guid sessionId, CashWithdrawalRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        var s = await LoadOpenAsync(sessionId, ct);
        s.AddWithdrawal(r.Amount, r.Category, r.ReceivedByUserId, r.ReceivedByName, r.Note,
            await ApprovalLimitAsync(ct), ctx);
        await _db.SaveChangesAsync(ct);
        return await _cash.GetAsync(sessionId, ct);
    }

    /// <summary>
    /// Lists withdrawals, cash shortages and crew advances that CashService still reports as held,
    /// oldest first. Each row starts with Remaining equal to the amount given and is then lowered
    /// by its settlements.
    /// </summary>
    public async Task<IReadOnlyList<OpenCashWithdrawalDto>> OpenWithdrawalsAsync(CancellationToken ct)
    {
        var held = _cash.WithdrawalsHeld();
        var ws = await _db.CashMovements.AsNoTracking()
            .Where(m => (m.Type == CashMovementType.Withdrawal
                         || m.Type == CashMovementType.CashShortage
                         || m.Type == CashMovementType.CrewAdvance) && held.Contains(m.Id))
            .OrderBy(m => m.CreatedAt)
            .Select(m => new OpenCashWithdrawalDto(m.Id, m.SessionId,
                m.Type == CashMovementType.Withdrawal
                    ? (m.BusinessDateOps ?? DateOnly.FromDateTime(m.CreatedAt)) : null,
                m.CreatedAt, m.Category, m.UserName,
                m.ReceivedByName ?? aua.ezu.cL(), m.PurposeDetail ?? aua.ezu.cL(), m.Amount,
                m.Amount, decimal.Zero, 0m, (OpenCashWithdrawalKind)m.Type))
            .ToListAsync(ct);
        // One grouped query sums the settlements for all rows together; it is skipped when the
        // list is empty.
        if (ws.Count > 0)
        {
            var ids = ws.Select(c => c.Id).ToList();
            // Deleted settlement lines are ignored. Rows with no settlement lines keep the full
            // given amount as Remaining.
            var spent = await _db.CashWithdrawalSettlements.AsNoTracking()
                .Where(x => x.WithdrawalMovementId != null && ids.Contains((Guid)x.WithdrawalMovementId)
                            && !x.IsDeleted)
                .GroupBy(x => x.WithdrawalMovementId)
                .Select(g => new { id = g.Key, t = g.Sum(x => x.SpentAmount),
                                   r = g.Sum(x => x.ReturnedAmount), e = g.Sum(x => x.ExtraAmount) })
                .ToDictionaryAsync(x => x.id!.Value, ct);
            // Remaining = given - spent + returned + extra. For example, 500 given, 320 spent, 0
            // returned and 20 extra leaves 200.
            foreach (var c in ws)
                if (spent.TryGetValue(c.Id, out var sp))
                    c.Remaining = c.Given - sp.t + sp.r + sp.e;
        }
        return ws;
    }

    /// <summary>
    /// Adds a Return or Extra line to a held withdrawal, shortage or advance and returns the new
    /// remaining amount. The line is booked against the register session named in the request,
    /// which must be open.
    /// </summary>
    public async Task<OpenCashWithdrawalSettledDto> SettleWithdrawalAsync(
        Guid movementId, CashWithdrawalSettleRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        // Only Return and Extra lines may be added here.
        if (r.LineType is not (SettlementLineType.Return or SettlementLineType.Extra))
            throw new DomainException(aua.ezu.aaC());
        // The amount must be above zero, and a receipt file is required for every line.
        if (r.Amount <= 0) throw new DomainException(aua.ezu.cC());
        if (string.IsNullOrWhiteSpace(r.ReceiptFile))
            throw new DomainException(aua.ezu.cU());
        var held = _cash.WithdrawalsHeld();

        var m = await _db.CashMovements.FirstOrDefaultAsync(x => x.Id == movementId, ct)
                ?? throw new DomainException(aua.ezu.cv());
        if (m.Type is not (CashMovementType.Withdrawal or CashMovementType.CashShortage
                           or CashMovementType.CrewAdvance))
            throw new DomainException(aua.ezu.cv());
        // Held status comes from CashService. A movement of the right type that is no longer held
        // is rejected, with a separate message for plain withdrawals.
        if (!held.Contains(movementId))
            throw new DomainException(aua.cAV.aE<string>(m.Type
                    == CashMovementType.Withdrawal ? aua.ezu.cY() : aua.ezu.tD()));
        var spent = await _db.CashWithdrawalSettlements.AsNoTracking()
            .Where(x => x.WithdrawalMovementId == movementId && !x.IsDeleted).SumAsync(x => x.SpentAmount, ct);
        var ret = await _db.CashWithdrawalSettlements.AsNoTracking()
            .Where(x => x.WithdrawalMovementId == movementId && !x.IsDeleted).SumAsync(x => x.ReturnedAmount, ct);
        var ext = await _db.CashWithdrawalSettlements.AsNoTracking()
            .Where(x => x.WithdrawalMovementId == movementId && !x.IsDeleted).SumAsync(x => x.ExtraAmount, ct);
        // Same formula as in OpenWithdrawalsAsync, using non-deleted lines only. With 500 given,
        // 300 spent and 50 returned, remaining is 250, so a Return of 260 is refused.
        var remaining = m.Amount - spent + ret + ext;
        // Only a Return is capped by the remaining amount. An Extra is not capped, and it raises
        // the remaining amount.
        if (r.LineType == SettlementLineType.Return && r.Amount > remaining)
            throw new DomainException("TellerSettleReturnExceedsRemaining");

        var s = await LoadOpenAsync(r.RegisterSessionId, ct);
        // The approval limit is read when the line is added, so a change to the setting applies
        // from the next line.
        var limit = await ApprovalLimitAsync(ct);
        s.AddWithdrawalSettlement(movementId, r.LineType, r.Amount, r.ReceiptFile, r.Reference, r.Note, limit, ctx);
        await _db.SaveChangesAsync(ct);
        // The totals are read again after saving so the reply includes the line just written.
        var after = await _db.CashWithdrawalSettlements.AsNoTracking()
            .Where(x => x.WithdrawalMovementId == movementId && !x.IsDeleted).SumAsync(x => x.SpentAmount, ct);
        var afterReturn = await _db.CashWithdrawalSettlements.AsNoTracking()
            .Where(x => x.WithdrawalMovementId == movementId && !x.IsDeleted).SumAsync(x => x.ReturnedAmount, ct);
        var afterExtra = await _db.CashWithdrawalSettlements.AsNoTracking()
            .Where(x => x.WithdrawalMovementId == movementId && !x.IsDeleted).SumAsync(x => x.ExtraAmount, ct);
        return new OpenCashWithdrawalSettledDto(m.Amount - after + afterReturn + afterExtra);
    }

    private async Task<bool> IsHeldAsync(Guid id)
        => _cash.WithdrawalsHeld().Contains(id);

    /// <summary>
    /// The date range defaults through RangeAsync. Movements without a business date never appear
    /// in this report.
    /// </summary>
    public async Task<CashWithdrawalReportDto> WithdrawalReportAsync(
        DateOnly? from, DateOnly? to, string? user, string? category,
        CashWithdrawalState? state, CancellationToken ct)
    {
        var (f, t) = await RangeAsync(from, to, ct);
        // The left join gives one row for each settlement line, so a withdrawal with several lines
        // appears several times. A withdrawal with no line gives one row with State Open. Deleted
        // settlement lines are not filtered here.
        var rows = (await (from m in _db.CashMovements.AsNoTracking()
                           where (m.Type == CashMovementType.Withdrawal
                                  || m.Type == CashMovementType.CashShortage
                                  || m.Type == CashMovementType.CrewAdvance)
                                 && m.BusinessDateOps != null && m.BusinessDateOps >= f && m.BusinessDateOps <= t
                           join x in _db.CashWithdrawalSettlements.AsNoTracking()
                               on (Guid?)m.Id equals x.WithdrawalMovementId into xs
                           from x in xs.DefaultIfEmpty()
                           orderby m.BusinessDateOps descending, m.CreatedAt descending
                           select new { m, BusinessDate = m.BusinessDateOps!.Value,
                                        RegisterName = m.CashRegisterNameSnapshot ?? "", x })
                .ToListAsync(ct))
            .Select(a => new CashWithdrawalReportRowDto(a.m.Id, a.BusinessDate, a.m.CreatedAt, a.RegisterName,
                a.m.UserName, a.m.ReceivedByName ?? aua.ezu.cL(), a.m.PurposeDetail ?? aua.ezu.cL(), a.m.Amount,
                a.x?.SpentAmount, a.x?.ReturnedAmount ?? decimal.Zero, a.x?.ExtraAmount ?? decimal.Zero,
                a.x is null ? CashWithdrawalState.Open : CashWithdrawalState.Closed,
                a.m.ApprovedByName, a.x?.ReceiptFile, a.x?.ClosedAt, a.x?.ClosedByName, a.x?.Note ?? a.m.Note));
        // The user, category and state filters run in memory after the query, so the
        // culture-aware, case-insensitive match runs in .NET rather than in SQL.
        IEnumerable<CashWithdrawalReportRowDto> filtered = rows;
        // The user text matches either the person who entered the withdrawal or the person who
        // received the cash.
        if (!string.IsNullOrWhiteSpace(user))
            filtered = filtered.Where(x => x.EnteredByName.Contains(user.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                           || x.ReceivedByName.Contains(user.Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (!string.IsNullOrWhiteSpace(category))
            filtered = filtered.Where(x => x.Category == category.Trim());
        if (state.HasValue) filtered = filtered.Where(x => x.State == state.Value);
        var final = filtered.ToList();
        // The open total counts Withdrawn plus Extra for Open rows only. Spent and Returned are
        // summed over every filtered row, and a missing Spent counts as zero.
        return new CashWithdrawalReportDto(f, t, final, final.Count,
            final.Where(x => x.State == CashWithdrawalState.Open).Sum(x => x.Withdrawn + x.Extra),
            final.Sum(x => x.Spent ?? decimal.Zero), final.Sum(x => x.Returned));
    }

    // ---------------- Çıkanlar ayarı: onay eşiği ----------------

    public async Task<CashWithdrawalSettingsDto> GetWithdrawalSettingsAsync(CancellationToken ct)
        => new(await ApprovalLimitAsync(ct));

    /// <summary>
    /// Saves the approval limit as JSON under WithdrawalSettingsKey. The row is created on first
    /// save, and then the audit entry's old value is null.
    /// </summary>
    public async Task<CashWithdrawalSettingsDto> SaveWithdrawalSettingsAsync(
        CashWithdrawalSettingsRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.SettingsWrite, false, ct);
        // SystemSettings is keyed by the setting key, so FindAsync can return a row that is
        // already tracked.
        var row = await _db.SystemSettings.FindAsync([WithdrawalSettingsKey], ct);
        var json = JsonSerializer.Serialize(new Policy(r.ApprovalLimit));
        var oldValue = row?.ValueJson;
        if (row is null) _db.SystemSettings.Add(new() { Key = WithdrawalSettingsKey, ValueJson = json });
        else row.ValueJson = json;
        _db.AuditLogs.Add((AuditLog)new AuditEntry(AuditActions.Settings, ctx.UserId,
            ctx.UserName, new(TenderType: AuditEntityTypes.SystemSetting, TenderId: WithdrawalSettingsKey),
            oldValue, json));
        // The setting and its audit entry are saved together.
        await _db.SaveChangesAsync(ct);
        // Reads back through ApprovalLimitAsync, so a limit of zero or below is returned as null.
        return await GetWithdrawalSettingsAsync(ct);
    }

    // ---------------- Tedarikçi ödemeleri ----------------

    public async Task<SupplierPaymentDto> ReverseSupplierPaymentAsync(Guid paymentId, CancellationToken ct)
    {
        var pay = await _db.SupplierPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct)
                  ?? throw new DomainException("CouldNotFindTargetRecord");

        // A payment tied to a table sale is reversed against that sale, which must still be open.
        // It needs the CreditApply permission instead of the supplier's own permission.
        if (pay.TableSaleId is { } saleId)
        {
            var ctx = await _contexts.CreateAsync(PermissionKeys.CreditApply, false, ct);
            var s = await _db.TableSales.FirstOrDefaultAsync(x => x.Id == saleId, ct)
                    ?? throw new DomainException("SelectedTransactionIsNotOpen");
            if (s.Status != TableSaleStatus.Open)
                throw new DomainException("SelectedTransactionIsNotOpen");
            // Every other open table sale is loaded and passed along, and these calls use
            // CancellationToken.None instead of ct.
            pay.Reverse(s, "Expense", CancellationToken.None,
                otherOpenSales: await _db.TableSales.Where(x => x.Id != s.Id && x.Status == TableSaleStatus.Open)
                                    .ToArrayAsync(CancellationToken.None), authority: ctx);
            await _db.SaveChangesAsync(ct);
        }
        else
        {
            // Checks that the supplier exists and then loads it. The permission needed is the one
            // stored on that supplier.
            var supplier = await _db.Suppliers.AnyAsync(x => x.Id == pay.SupplierId, ct)
                ? await _db.Suppliers.FirstAsync(x => x.Id == pay.SupplierId, ct)
                : throw new DomainException("AnyOpenBillsExist");
            var ctx = await _contexts.CreateAsync(supplier.CreditAuthorityPermissionKey, false, ct);
            pay.Reverse(supplier, CancellationToken.None, authority: ctx);
            await _db.SaveChangesAsync(ct);
        }

        return new SupplierPaymentDto(pay.Id, pay.SupplierId, pay.BusinessDate, pay.CreatedAt,
            pay.Amount, pay.PaymentMethod, pay.Description,
            pay.StockDocumentId, pay.TableSaleId, pay.TransactionId);
    }

    /// <summary>Bir tedarikçinin (veya tüm tedarikçilerin) ödemeleri, en yeniden
    /// eskiye. supplierId null ise tüm tedarikçiler.</summary>
    public async Task<IReadOnlyList<SupplierPaymentRowDto>> ListSupplierPaymentsAsync(Guid? supplierId, CancellationToken ct)
    {
        var q = _db.SupplierPayments.AsNoTracking();
        if (supplierId is { } sid) q = q.Where(p => p.SupplierId == sid);
        return await q.OrderByDescending(p => p.BusinessDate).ThenByDescending(p => p.CreatedAt)
            .Select(p => new SupplierPaymentRowDto(p.Id, p.SupplierId, p.BusinessDate, p.CreatedAt,
                p.Amount, p.PaymentMethod, p.Description, p.StockDocumentId, p.TableSaleId, p.TransactionId))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Debt is the GrandTotal of sale lines linked to Invoice or Order stock documents, grouped by
    /// supplier. Paid is every supplier payment. Suppliers with neither debt nor payments are left
    /// out.
    /// </summary>
    public async Task<IReadOnlyList<SupplierBalanceDto>> SupplierBalancesAsync(CancellationToken ct)
    {
        var debts = await _db.SaleLines.AsNoTracking()
            .Where(l => l.StockDocumentId != null)
            .Join(_db.StockDocuments.AsNoTracking().Where(d => d.Type == StockDocumentType.Invoice || d.Type == StockDocumentType.Order),
                l => l.StockDocumentId, d => (Guid?)d.Id, (l, d) => new { d.SupplierId, l.GrandTotal })
            .GroupBy(x => x.SupplierId)
            .Select(g => new { SupplierId = g.Key!.Value, Total = g.Sum(x => x.GrandTotal) })
            .ToDictionaryAsync(x => x.SupplierId, x => x.Total, ct);

        var paid = await _db.SupplierPayments.AsNoTracking()
            .GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.Amount) })
            .ToDictionaryAsync(x => x.SupplierId, x => x.Total, ct);

        var suppliers = await _db.Suppliers.AsNoTracking().OrderBy(s => s.Name)
            .Select(s => new { s.Id, s.Name }).ToListAsync(ct);

        // A supplier missing from either dictionary counts as zero for that side.
        return suppliers.Select(s =>
        {
            debts.TryGetValue(s.Id, out var d);
            paid.TryGetValue(s.Id, out var p);
            return new SupplierBalanceDto(s.Id, s.Name, d, p);
        }).Where(b => b.Debt != decimal.Zero || b.Paid != decimal.Zero)
          .OrderBy(b => b.Remaining).ToList();
    }

    // ---------------- Sahip payı ----------------

    public async Task<CashSessionDto> AddOwnerDrawAsync(Guid sessionId, OwnerDrawRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.CashPayment, false, ct);
        var s = await LoadOpenAsync(sessionId, ct);
        // With no account id given, the draw goes to the account named DefaultOwnerAccountName. If
        // that account does not exist, the call fails.
        var account = r.OwnerAccountId is { } accountId
            ? await _db.OwnerAccounts.FindAsync([accountId], ct)
                ?? throw new DomainException(aua.ezu.tg())
            : await DefaultOwnerAccountAsync(ct);
        s.AddOwnerDraw(account.Id, account.Name, r.Amount, r.Note, ctx);
        await _db.SaveChangesAsync(ct);
        return await _cash.GetAsync(sessionId, ct);
    }

    private async Task<OwnerAccount> DefaultOwnerAccountAsync(CancellationToken ct)
        => await _db.OwnerAccounts.FirstOrDefaultAsync(a => a.Name == DefaultOwnerAccountName, ct)
           ?? throw new DomainException("DefaultOwnerAccountMissing");

    /// <summary>
    /// Lists owner draws in the range, newest first, with the reversal of each draw when one
    /// exists.
    /// </summary>
    public async Task<OwnerDrawReportDto> OwnerReportAsync(
        DateOnly? from, DateOnly? to, Guid? registerId, Guid? accountId, CancellationToken ct)
    {
        var (f, t) = await RangeAsync(from, to, ct);
        var movements = await _db.CashMovements.AsNoTracking()
            .Where(m => m.Type == CashMovementType.OwnerDraw
                        && m.BusinessDateOps != null && m.BusinessDateOps >= f && m.BusinessDateOps <= t)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(ct);

        var reversalIds = movements.Select(m => (Guid?)m.Id).ToList();
        // Reversals are found through RefId pointing at the draw and are keyed by the draw's id.
        // ToDictionary throws if one draw has two reversals.
        var reversals = (await _db.CashMovements.AsNoTracking()
            .Where(m => m.Type == CashMovementType.Reversal && m.RefId != null && reversalIds.Contains(m.RefId))
            .ToListAsync(ct))
            .ToDictionary(m => m.RefId!.Value);
        var rows = movements
            .Select(m => OwnerDrawRow(m, m.BusinessDateOps!.Value, m.CashRegisterNameSnapshot ?? "",
                reversals.GetValueOrDefault(m.Id)))
            .ToList();

        // Per-account totals leave out reversed draws and are ordered by net amount, highest
        // first.
        var accounts = rows
            .Where(r => !r.IsReversed).GroupBy(r => r.AccountId).Select(g => new OwnerDrawAccountTotalDto(
                g.Key, g.First().AccountName, g.Sum(r => r.Amount)))
            .OrderByDescending(a => a.Net)
            .ToList();

        // The grand total includes reversed draws, and the reversed amount is also given
        // separately.
        return new OwnerDrawReportDto(f, t, rows, accounts, rows.Sum(r => r.Amount),
            rows.Where(r => r.IsReversed).Sum(r => r.Amount));
    }

    /// <summary>
    /// Reverses an owner draw by adding a Reversal movement. The original movement is left as it
    /// is, and a draw already reversed is refused.
    /// </summary>
    public async Task<OwnerDrawRowDto> ReverseOwnerDrawAsync(Guid movementId, CancellationToken ct)
    {
        var m = await _db.CashMovements.FirstOrDefaultAsync(x => x.Id == movementId, ct);
        if (m is not { Type: CashMovementType.OwnerDraw })
            throw new DomainException(aua.ezu.aaX());
        if (m.IsReversed) throw new DomainException("AlreadyReversed");
        // A draw without a business date is reversed on the server's local calendar date, not on
        // the business clock's date.
        var opDay = m.BusinessDateOps ?? DateOnly.FromDateTime(DateTime.Now);
        var ctx = await _contexts.CreateAsync(PermissionKeys.TellerOpsReverse, false, ct);
        var reversal = CashMovement.Reversal(m, ctx, opDay);
        _db.CashMovements.Add(reversal);
        await _db.SaveChangesAsync(ct);
        return OwnerDrawRow(m, opDay, m.CashRegisterNameSnapshot ?? "", reversal);
    }

    /// <summary>
    /// Resolves the report range. With no start date, it uses the oldest business day. If there is
    /// none, or it lies after today, the call fails. The end date defaults to today. For example,
    /// if the oldest day is 1 March and no end is given on 10 March, the range is 1 to 10 March.
    /// </summary>
    private async Task<(DateOnly From, DateOnly To)> RangeAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var f = from;
        if (f is null)
        {
            var oldest = await _db.BusinessDays.OrderBy(d => d.BusinessDate)
                .Select(d => (DateOnly?)d.BusinessDate).FirstOrDefaultAsync(ct);
            if (oldest is not { } first || first > _clock.Today) throw new DomainException(aua.ezu.cE());
            f = first;
        }
        var t = to ?? _clock.Today;
        // A start date after the end date is refused.
        if (t < f) throw new DomainException(aua.ezu.cF());
        return (f.Value, t);
    }

    public async Task<IReadOnlyList<CashRegisterDto>> RegistersAsync(CancellationToken ct)
    {
        await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        return await _db.CashRegisters.AsNoTracking().Select(r => new CashRegisterDto(r.Id, r.Name, r.IsActive)).ToListAsync(ct);
    }

    /// <summary>
    /// Creates a register when id is null, or updates one otherwise, and returns the full list.
    /// Names are trimmed and must be unique among other registers.
    /// </summary>
    public async Task<IReadOnlyList<CashRegisterDto>> SaveRegisterAsync(Guid? id, CashRegisterRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        if (string.IsNullOrWhiteSpace(r.Name)) throw new DomainException(aua.ezu.aaW());
        var label = r.Name.Trim();
        if (await _db.CashRegisters.AnyAsync(x => x.Id != id && x.Name == label, ct)) throw new DomainException(aua.ezu.cM());
        var row = id is null ? _db.CashRegisters.Add(new() { Name = label, IsActive = r.IsActive }).Entity
            : await _db.CashRegisters.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new DomainException(aua.ezu.cW());
        // Only updates are checked for row version and audited with the old and new values. New
        // registers get no audit entry.
        if (id is not null)
        {
            // The row version is compared before any field changes, so an outdated edit is refused
            // unchanged.
            RowVersionCheck.EnsureMatch("CashRegister", row.Id, row.RowVersion, r.RowVersion);
            var old = JsonSerializer.Serialize(new { row.Name, row.IsActive });
            row.Name = label; row.IsActive = r.IsActive;
            _db.AuditLogs.Add((AuditLog)new AuditEntry(AuditActions.CashRegisterUpdated, ctx.UserId, ctx.UserName, new(TenderType: AuditEntityTypes.CashRegister, TenderId: row.Id.ToString(), Amount: 0), old, new { row.Name, row.IsActive }));
        }
        await _db.SaveChangesAsync(ct); return await RegistersAsync(ct);
    }

    public async Task<IReadOnlyList<OwnerAccountDto>> OwnerAccountsAsync(CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        return (await _db.OwnerAccounts.AsNoTracking().OrderBy(a => a.Kind).ThenBy(a => a.Name).ToListAsync(ct))
            .Select(a => new OwnerAccountDto(a.Id, a.Name, a.Kind, a.IsActive)).ToList();
    }

    /// <summary>
    /// Same create or update rules as SaveRegisterAsync. Kind must be a defined enum value, and the
    /// name must be unique after trimming.
    /// </summary>
    public async Task<IReadOnlyList<OwnerAccountDto>> SaveOwnerAccountAsync(Guid? id, OwnerAccountRequest r, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(PermissionKeys.ShiftAccess, false, ct);
        if (!Enum.IsDefined(r.Kind)) throw new DomainException(aua.ezu.cN());
        var label = string.IsNullOrWhiteSpace(r.Name) ? throw new DomainException(aua.ezu.cO()) : r.Name.Trim();
        if (await _db.OwnerAccounts.AnyAsync(x => x.Id != id && x.Name == label)) throw new DomainException(aua.ezu.cP());
        var row = id is null ? _db.OwnerAccounts.Add(new() { Name = label, Kind = r.Kind, IsActive = r.IsActive }).Entity
            : await _db.OwnerAccounts.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new DomainException(aua.ezu.cX());
        if (id is not null)
        {
            RowVersionCheck.EnsureMatch("OwnerAccount", row.Id, row.RowVersion, r.RowVersion);
            var old = JsonSerializer.Serialize(new { row.Name, row.Kind, row.IsActive });
            row.Name = label; row.Kind = r.Kind; row.IsActive = r.IsActive;
            _db.AuditLogs.Add((AuditLog)new AuditEntry(AuditActions.OwnerAccountUpdated, ctx.UserId, ctx.UserName,
                new(TenderType: AuditEntityTypes.OwnerAccount, TenderId: row.Id.ToString(), Amount: 0), old,
                new { row.Name, row.Kind, row.IsActive }));
        }
        await _db.SaveChangesAsync(ct); return await OwnerAccountsAsync(ct);
    }

    /// <summary>
    /// A missing approver or account name is replaced with the same shared fallback text used by
    /// the withdrawal rows.
    /// </summary>
    private static OwnerDrawRowDto OwnerDrawRow(CashMovement m, DateOnly businessDate, string? registerName, CashMovement? reversal)
        => new(m.Id, businessDate, m.CreatedAt, registerName, m.UserName, m.ApprovedByName ?? aua.ezu.cL(),
            m.OwnerAccountId, m.OwnerAccountName ?? aua.ezu.cL(), m.Amount, reversal is not null, reversal?.CreatedAt,
            reversal?.UserName, m.Note);

    /// <summary>
    /// The default policy has a null limit. Anything that is not a number above zero reads as no
    /// limit (null).
    /// </summary>
    private async Task<decimal?> ApprovalLimitAsync(CancellationToken ct)
        => (await _settings.GetOrDefaultAsync(WithdrawalSettingsKey, JsonSerializer.Serialize(new Policy(null)), ct))
            .RootElement.TryGetProperty(aua.ezu.tQ(), out var r)
            && r.ValueKind == JsonValueKind.Number && r.TryGetDecimal(out var d) && d > 0 ? d : null;

    /// <summary>
    /// A payment with a table sale id is booked against that open sale. Any other payment is booked
    /// against the supplier and checked against its open balance.
    /// </summary>
    public async Task<SupplierPaymentDto> PaySupplierAsync(SupplierPaymentRequest r, CancellationToken ct)
    {
        if (r.Amount <= 0) throw new DomainException("AmountMustBeGreaterThanZero");
        if (string.IsNullOrWhiteSpace(r.PaymentMethod)) throw new DomainException("PaymentMethodRequired");

        if (r.TableSaleId is { } saleId)
        {
            var date = _clock.Today;
            var ctx = await _contexts.CreateAsync(PermissionKeys.CreditApply, false, ct);
            var s = await _db.TableSales.FirstOrDefaultAsync(x => x.Id == saleId, ct)
                    ?? throw new DomainException("SelectedTransactionIsNotOpen");
            if (s.Status != TableSaleStatus.Open)
                throw new DomainException("SelectedTransactionIsNotOpen");
            var pay = SupplierPayment.CreateForSale(s, r.PaymentMethod, r.Amount, r.Description, date, DateTime.UtcNow, ctx);
            _db.SupplierPayments.Add(pay);
            await _db.SaveChangesAsync(ct);
            return new SupplierPaymentDto(pay.Id, pay.SupplierId, pay.BusinessDate, pay.CreatedAt,
                pay.Amount, pay.PaymentMethod, pay.Description, pay.StockDocumentId, pay.TableSaleId, pay.TransactionId);
        }
        else
        {
            var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == r.SupplierId, ct)
                           ?? throw new DomainException(aua.ezu.cm());
            // A document counts as open if it is an Invoice or Order that is either on open
            // account or has status Open. A supplier with no open documents cannot be paid.
            var open = await _db.StockDocuments.AsNoTracking()
                .Where(d => d.SupplierId == r.SupplierId
                    && (d.Type == StockDocumentType.Invoice || d.Type == StockDocumentType.Order)
                    && (d.IsOpenAccount || d.Status == StockDocumentStatus.Open))
                .ToListAsync(ct);
            if (open.Count == 0) throw new DomainException("ThisSupplierHasNoOpenBills");

            // Debt counts open documents only, but paidTotal counts every payment ever made to the
            // supplier.
            var debtTotal = await _db.SaleLines.AsNoTracking()
                .Where(l => l.StockDocumentId != null && open.Select(d => (Guid?)d.Id).Contains(l.StockDocumentId))
                .SumAsync(l => l.GrandTotal, ct);
            var paidTotal = await _db.SupplierPayments.AsNoTracking()
                .Where(p => p.SupplierId == r.SupplierId)
                .SumAsync(p => p.Amount, ct);
            // The payment may not exceed debt minus paid. With 1000 debt and 400 paid, up to 600
            // is accepted.
            if (r.Amount > debtTotal - paidTotal)
                throw new DomainException("ThePaymentAmountMakesTheBalanceNegative");

            var ctx = await _contexts.CreateAsync(supplier.CreditAuthorityPermissionKey, false, ct);
            var pay = SupplierPayment.CreateForSupplier(supplier, r.PaymentMethod, r.Amount,
                r.Description, _clock.Today, DateTime.UtcNow, ctx);
            _db.SupplierPayments.Add(pay);
            await _db.SaveChangesAsync(ct);
            return new SupplierPaymentDto(pay.Id, pay.SupplierId, pay.BusinessDate, pay.CreatedAt,
                pay.Amount, pay.PaymentMethod, pay.Description, pay.StockDocumentId, pay.TableSaleId, pay.TransactionId);
        }
    }

    /// <summary>
    /// Loads a register session, which must exist and be Open. Every cash movement in this service
    /// goes through this check.
    /// </summary>
    private async Task<Core.Cash.CashRegisterSession> LoadOpenAsync(Guid id, CancellationToken ct)
    {
        var s = await _db.CashRegisterSessions.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new DomainException(aua.ezu.ab());
        if (s.Status != CashRegisterSessionStatus.Open) throw new DomainException(aua.ezu.aaP());
        return s;
    }

    private sealed record Policy(decimal? ApprovalLimit);
}
