/*
 * Manages cash register sessions: resolving which register a call refers to, opening sessions by
 * hand or automatically for a payment, recording drawer movements, and closing sessions with a
 * count. Registers are resolved first from an explicit name, then from the signed-in device, then
 * from the configured default name. The amount left in the drawer at close is stored as an
 * integration setting keyed by session id, and the next automatic opening reads it back as its
 * opening cash. A process-wide semaphore serializes automatic opening, so concurrent payments do
 * not each create a session.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed class CashService(
    PosDbContext db,
    OpContextFactory contexts,
    BusinessClock clock,
    SettingsCache settings,
    IHttpContextAccessor http,
    ServerLicense license)
{
    /// <summary>
    /// Expected totals (cash sales) are only computed and shown to callers holding the close-shift
    /// permission; a missing HTTP context counts as no permission.
    /// </summary>
    private bool CanSeeExpected => http.HttpContext?.User.HasPermission(Permission.CloseShift) == true;
    private bool CanSeeOwner => http.HttpContext?.User.HasPermission(Permission.OwnerCash) == true;

    /// <summary>
    /// With no requested name and an authenticated user, the lowest-SortOrder active register bound
    /// to the user's device wins. Otherwise the trimmed requested name, or the default name, is
    /// looked up. That lookup can return an inactive register or null, while the name is still
    /// returned.
    /// </summary>
    private async Task<(string Name, CashRegister? Reg)> ResolveRegisterAsync(string? requested, CancellationToken ct)
    {
        var user = http.HttpContext?.User;
        if (string.IsNullOrWhiteSpace(requested) && user is { Identity.IsAuthenticated: true })
        {
            var deviceId = user.GetDeviceId();
            var reg = await db.CashRegisters.AsNoTracking()
                .Where(r => r.IsActive && r.DeviceId == deviceId)
                .OrderBy(r => r.SortOrder)
                .FirstOrDefaultAsync(ct);
            if (reg is not null)
            {
                return (reg.Name, reg);
            }
        }
        var cfg = await settings.GetAsync(db, ct);
        var name = string.IsNullOrWhiteSpace(requested) ? cfg.DefaultRegisterName : requested.Trim();
        var byName = await db.CashRegisters.AsNoTracking().FirstOrDefaultAsync(r => r.Name == name, ct);
        return (name, byName);
    }

    /// <summary>
    /// Counts withdrawal movements across all sessions that have no RefId and no settlement row;
    /// the count is passed into the close result.
    /// </summary>
    private async Task<int> CountLockedWithdrawalMovementsAsync(CancellationToken ct)
    {
        return await db.CashMovements.AsNoTracking()
            .Where(m => m.Purpose == CashMovementPurpose.Withdrawal
                        && m.RefId == null
                        && !db.CashWithdrawalSettlements.Any(x => x.WithdrawalMovementId == m.Id))
            .Select(m => m.Id)
            .CountAsync(ct);
    }

    /// <summary>
    /// Static, so it is shared by every instance in the process and allows one automatic opening at
    /// a time.
    /// </summary>
    private static readonly SemaphoreSlim OpenLock = new(1, 1);

    /// <summary>
    /// Loads all open sessions, then prefers one on the caller's device, then one on the default
    /// register, then the earliest opened. For example, with no device match and none named as the
    /// default, the oldest open session is used.
    /// </summary>
    public async Task<CashRegisterSession?> FindOpenSessionForPaymentAsync(Guid? deviceId, CancellationToken ct)
    {
        var open = await db.CashRegisterSessions.AsNoTracking()
            .Where(s => s.Status == CashSessionStatus.Open)
            .ToListAsync(ct);
        if (open.Count == 0)
        {
            return null;
        }
        var cfg = await settings.GetAsync(db, ct);
        return open.FirstOrDefault(s => deviceId.HasValue && s.DeviceId == deviceId.Value)
            ?? open.FirstOrDefault(s => s.RegisterName == cfg.DefaultRegisterName)
            ?? open.OrderBy(s => s.OpenedAt).First();
    }

    /// <summary>Refuses the operation when no cash session is open for the device (or any register).</summary>
    public async Task RequireOpenShift(OpContext ctx, CancellationToken ct)
    {
        // Because of the last fallback, any open session on any register satisfies this check.
        if (await FindOpenSessionForPaymentAsync(ctx.DeviceId, ct) is null)
            throw new DomainException(ErrorCodes.CashSessionRequired);
    }

    /// <summary>
    /// The same key is written by RecordLeftInDrawer and read by CarryOverCashAsync.
    /// </summary>
    private static string CashCountKey(Guid sessionId) => CashSessionKeys.CashCountPrefix + sessionId.ToString();

    /// <summary>
    /// The register is resolved with no explicit name, so device or default rules apply. A recorded
    /// left-in-drawer amount overrides the counted cash. For example, counted 500 and left 300
    /// gives 300. No closed session at all yields null.
    /// </summary>
    public async Task<decimal?> CarryOverCashAsync(CancellationToken ct)
    {
        var (name, register) = await ResolveRegisterAsync(null, ct);
        var registerId = register?.Id;
        var last = await db.CashRegisterSessions.AsNoTracking()
            .Where(s => s.Status == CashSessionStatus.Closed
                        && (s.RegisterName == name
                            || (registerId != null && s.RegisterId == registerId)))
            .OrderByDescending(s => s.ClosedAt)
            .Select(s => new { s.Id, s.CountedCash })
            .FirstOrDefaultAsync(ct);
        if (last is null)
        {
            return null;
        }
        var key = CashCountKey(last.Id);
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.ValueJson)
            .FirstOrDefaultAsync(ct);
        // The stored value is parsed with the invariant culture, matching how RecordLeftInDrawer
        // wrote it.
        return json is null
            ? last.CountedCash
            : decimal.Parse(json, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Double-checked pattern: a lock-free lookup, then a second lookup under OpenLock, because
    /// another payment may have opened a session while this one waited.
    /// </summary>
    public async Task<CashRegisterSession> FindOrAutoOpenForPaymentAsync(OpContext ctx, CancellationToken ct)
    {
        var existing = await FindOpenSessionForPaymentAsync(ctx.DeviceId, ct);
        if (existing is not null)
        {
            return existing;
        }
        await OpenLock.WaitAsync(ct);
        try
        {
            var again = await FindOpenSessionForPaymentAsync(ctx.DeviceId, ct);
            if (again is not null)
            {
                return again;
            }
            var carry = await CarryOverCashAsync(ct);
            // Without an earlier closed session there is no opening amount, so nothing is opened
            // and null is returned.
            if (carry is null)
            {
                return null!;
            }
            var (name, register) = await ResolveRegisterAsync(null, ct);
            if (register is not null && !register.IsActive)
            {
                return null!;
            }
            await LicenseDayGate.EnsureCanStartBusinessDayAsync(license, db, clock, ct);
            // The opening context is granted only the open-shift permission, so a payment by a
            // user without that permission can still open the session.
            var openCtx = new OpContext(ctx.UserId, ctx.UserName,
                [Permission.OpenShift], ctx.Now, ctx.DeviceId);
            var session = CashRegisterSession.Open(name, carry.Value,
                await clock.GetBusinessDateAsync(db, ct), ctx.DeviceId, openCtx, register?.Id);
            db.CashRegisterSessions.Add(session);
            // The security event and the new session are persisted by the same SaveChangesAsync.
            db.AddSecurityEvent(SecurityEventKinds.CashOpen, ctx.UserName, session.Id.ToString(),
                new { name, opening = carry.Value });
            await db.SaveChangesAsync(ct);
            return session;
        }
        finally
        {
            OpenLock.Release();
        }
    }

    /// <summary>
    /// Sums only non-voided cash payments linked to the session; with no rows the sum is zero.
    /// </summary>
    public Task<decimal> CashSalesAsync(Guid sessionId, CancellationToken ct) =>
        db.Payments.AsNoTracking()
            .Where(p => p.CashRegisterSessionId == sessionId
                        && p.Type == PaymentType.Cash
                        && !p.IsVoided)
            .SumAsync(p => p.Amount, ct);

    public async Task<CashSessionDto> GetCurrentAsync(string? registerName, CancellationToken ct)
    {
        var (name, register) = await ResolveRegisterAsync(registerName, ct);
        var registerId = register?.Id;
        // A session matches the register either by stored name or by register id, so sessions are
        // found even if the register was renamed.
        var session = await db.CashRegisterSessions.AsNoTracking()
            .Include(s => s.Movements)
            .Include(s => s.CountLines)
            .Where(s => s.Status == CashSessionStatus.Open
                        && (s.RegisterName == name
                            || (registerId != null && s.RegisterId == registerId)))
            .FirstOrDefaultAsync(ct);
        if (session is null)
        {
            return null!;
        }
        var sales = CanSeeExpected ? await CashSalesAsync(session.Id, ct) : (decimal?)null;
        return Mapping.ToDto(session, sales, CanSeeExpected, CanSeeOwner);
    }

    public async Task<CashSessionDto> GetAsync(Guid id, CancellationToken ct)
    {
        var session = await db.CashRegisterSessions.AsNoTracking()
            .Include(s => s.Movements)
            .Include(s => s.CountLines)
            .FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new NotFoundException("Касова сесия не е намерена.", id);
        // Sales are queried only for open sessions; closed sessions pass null.
        decimal? sales = session.Status == CashSessionStatus.Open && CanSeeExpected
            ? await CashSalesAsync(id, ct)
            : null;
        return Mapping.ToDto(session, sales, CanSeeExpected, CanSeeOwner);
    }

    /// <summary>
    /// Defaults to the current business date. Each open session triggers its own sales query.
    /// </summary>
    public async Task<IReadOnlyList<CashSessionDto>> ListAsync(DateOnly? businessDate, CancellationToken ct)
    {
        var date = businessDate ?? await clock.GetBusinessDateAsync(db, ct);
        var sessions = await db.CashRegisterSessions.AsNoTracking()
            .Include(s => s.Movements)
            .Include(s => s.CountLines)
            .Where(s => s.BusinessDate == date)
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);
        var list = new List<CashSessionDto>(sessions.Count);
        foreach (var s in sessions)
        {
            decimal? sales = s.Status == CashSessionStatus.Open && CanSeeExpected
                ? await CashSalesAsync(s.Id, ct)
                : null;
            list.Add(Mapping.ToDto(s, sales, CanSeeExpected, CanSeeOwner));
        }
        return list;
    }

    public async Task<CashSessionDto> OpenAsync(OpenCashSessionRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(nameof(Permission.OpenShift), ct: ct);
        var httpContext = http.HttpContext;
        // The report service is resolved from the request's services if available. Without it, the
        // previous-day check is skipped.
        var reports = httpContext?.RequestServices.GetService<ReportService>();
        if (reports is not null)
        {
            await reports.EnsurePreviousDayClosedAsync(ctx, ct);
        }
        await LicenseDayGate.EnsureCanStartBusinessDayAsync(license, db, clock, ct);
        var (name, register) = await ResolveRegisterAsync(request.RegisterName, ct);
        // An inactive register is rejected only when named explicitly; an inactive default
        // register can still be opened.
        if (register is not null && !register.IsActive && !string.IsNullOrWhiteSpace(request.RegisterName))
        {
            throw new DomainException("Касата е неактивна.");
        }
        var registerId = register?.Id;
        // Checked by name or id, so a register gets at most one open session through this path.
        var taken = await db.CashRegisterSessions.AnyAsync(
            s => s.Status == CashSessionStatus.Open
                 && (s.RegisterName == name
                     || (registerId != null && s.RegisterId == registerId)), ct);
        if (taken)
        {
            throw new DomainException("Вече има отворена сесия за касата '{0}'.", name);
        }
        // An unknown name creates a register on the fly, sorted after all existing ones by taking
        // the current register count as its sort order.
        if (register is null)
        {
            ctx.Require(Permission.OpenShift);
            var adHocName = name;
            register = new CashRegister(adHocName, null,
                await db.CashRegisters.CountAsync(ct));
            db.CashRegisters.Add(register);
            registerId = register.Id;
        }
        var session = CashRegisterSession.Open(name, request.OpeningCash,
            await clock.GetBusinessDateAsync(db, ct), ctx.DeviceId, ctx, registerId);
        db.CashRegisterSessions.Add(session);
        await db.SaveChangesAsync(ct);
        // A new session has no sales yet, so zero is shown, and owner details are never included
        // here.
        return Mapping.ToDto(session, 0m, CanSeeExpected, false);
    }

    /// <summary>
    /// Adding a movement requires the open-shift permission, not the close-shift one. The session
    /// is loaded tracked so the change is saved.
    /// </summary>
    public async Task<CashSessionDto> AddMovementAsync(Guid id, CashMovementRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(
            nameof(Permission.OpenShift), ct: ct);
        var session = await GetEntityAsync(id, ct);
        session.AddMovement(request.Type, request.Amount, request.Reason, ctx);
        await db.SaveChangesAsync(ct);
        decimal? sales = CanSeeExpected ? await CashSalesAsync(id, ct) : null;
        return Mapping.ToDto(session, sales, CanSeeExpected, CanSeeOwner);
    }

    public async Task<CashSessionDto> CloseAsync(Guid id, CloseCashSessionRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(nameof(Permission.CloseShift), ct: ct);
        var session = await GetEntityAsync(id, ct);
        // Sales are read before Close so the expected cash can be derived from them.
        var sales = await CashSalesAsync(id, ct);
        var counts = request.Counts?.Select(c => new CashCount(c.Denomination, c.Count)).ToList();
        session.Close(sales, counts, request.CountedTotal, request.Note, ctx);
        // Runs before saving so the left-in-drawer setting and its event go out with the closed
        // session.
        RecordLeftInDrawer(session, request.LeftInDrawer, ctx);
        var businessDayClosed = await db.BusinessDays.AsNoTracking()
            .AnyAsync(x => x.Date == session.BusinessDate, ct);
        // If a business day row already exists for the session's date, the save runs inside a
        // reclose scope for that date, disposed right after saving.
        if (businessDayClosed)
        {
            using var drawerReclose = db.BeginReclose([session.BusinessDate]);
            await db.SaveChangesAsync(ct);
        }
        else
        {
            await db.SaveChangesAsync(ct);
        }
        var lockedWithdrawals = await CountLockedWithdrawalMovementsAsync(ct);
        // The closer passed the close-shift check, so expected values are always shown in this
        // result.
        return Mapping.ToDto(session, null, true, CanSeeOwner, lockedWithdrawals);
    }

    /// <summary>
    /// Null, or equal to the counted cash, records nothing. More than the counted cash throws. Less
    /// is stored as an invariant-culture string: counted 500 and left 300 stores "300" plus a
    /// variance security event. It is not saved here; the caller's SaveChangesAsync persists it.
    /// </summary>
    public void RecordLeftInDrawer(
        CashRegisterSession session,
        decimal? leftInDrawer,
        OpContext ctx)
    {
        if (leftInDrawer is not { } left || left == session.CountedCash)
        {
            return;
        }
        if (left > session.CountedCash)
        {
            throw new DomainException("В касата например остават не може да надвишава преброяната сума.");
        }
        var json = left.ToString(System.Globalization.CultureInfo.InvariantCulture);
        db.IntegrationSettings.Add(new IntegrationSetting(CashCountKey(session.Id), json, ctx.Now, ctx.UserName));
        db.AddSecurityEvent(SecurityEventKinds.CountVarianceDeposit, ctx.UserName, session.Id.ToString(),
            new { counted = session.CountedCash, left });
    }

    /// <summary>
    /// Tracked load with movements and count lines, so entity methods can change them; throws
    /// NotFoundException for an unknown id.
    /// </summary>
    private async Task<CashRegisterSession> GetEntityAsync(Guid id, CancellationToken ct) =>
        await db.CashRegisterSessions
            .Include(s => s.Movements)
            .Include(s => s.CountLines)
            .FirstOrDefaultAsync(s => s.Id == id, ct)
        ?? throw new NotFoundException("Касова сесия не е намерена.", id);
}
