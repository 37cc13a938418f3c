/*
 * Builds cash-register reports from register sessions: a filtered session list with per-user,
 * per-day and per-month difference summaries, the detail of a single session, and a monthly
 * statement for one employee. The list and the detail both go through LoadTotalsAsync, which sums
 * payments by type and cash movements by kind and direction for each session. ToRow then turns
 * those totals into rows, using stored closing figures for closed sessions and live payment sums
 * for open ones. Each public method first checks the caller, and a caller without OwnerCash is
 * limited to sessions they opened. A positive difference is an overage and a negative one a
 * shortage, and shortages are reported as positive amounts.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reporting.Exec;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Security.Claims;
namespace Galvotec.Pos.Server.Reporting.Ops;
public sealed class ExecCashReportService(PosDbContext db, BusinessClock clock, SettingsCache settings,
ExecReportSettingsService reportSettings)
{
/// <summary>
/// Culture used only for formatting month labels.
/// </summary>
private static readonly CultureInfo Ro = CultureInfo.GetCultureInfo(SysDiag.jPe);
public static string MonthLabel(DateOnly start) => start.ToString(SysDiag.jPf, Ro);
public static bool CanSeeOthers(ClaimsPrincipal user) =>
user.HasPermission(Permission.OwnerCash);
/// <summary>Ko ne vidi tuđe smene dobija samo svoje; traženje tuđeg
/// zaposlenog je zabranjeno.</summary>
private static Guid? ResolveUserScope(ClaimsPrincipal u, Guid? requested)
{
// Callers with OwnerCash get the requested user unchanged, so null means all users.
if (CanSeeOthers(u)) return requested;
var own = u.GetUserId();
// Otherwise a null id or the caller's own id resolves to the caller, and any other id throws.
if (requested.HasValue && requested.Value != own)
throw new DomainException(ErrorCodes.PermissionDenied);
return own;
}
/// <summary>Učitava smene sa zbirovima plaćanja i kretanja gotovine
/// po smeni.</summary>
private async Task<List<SessionTotals>> LoadTotalsAsync(
IQueryable<CashRegisterSession> sessions,
CancellationToken ct)
{
var list = await sessions.AsNoTracking()
.OrderByDescending(x => x.OpenedAt).ToListAsync(ct);
// The join on the same session query limits the sums to payments of the selected sessions, and the
// equality join drops payments with no session id, which is why the `!.Value` below holds. Voided
// payments are excluded, and grouping happens in the database.
var payments = await db.Payments.AsNoTracking()
.Join(sessions,
x => x.CashRegisterSessionId, x => (Guid?)x.Id, (p, s) => new { p, s })
.Where(x => !x.p.IsVoided)
.GroupBy(x => new { x.p.CashRegisterSessionId, x.p.Type }, x => x.p)
.Select(g => new
{
SessionId = g.Key.CashRegisterSessionId!.Value, g.Key.Type,
Amount = g.Sum(x => x.Amount)
}).ToListAsync(ct);
// Movements are grouped by session, kind and direction, with no voided filter.
var moves = await sessions.SelectMany(s => s.Movements, (s, m) => new { s, m })
.GroupBy(x => new { x.m.CashRegisterSessionId, x.m.Kind, x.m.Type }, x => x.m)
.Select(g => new
{
SessionId = g.Key.CashRegisterSessionId, g.Key.Kind,
g.Key.Type, Amount = g.Sum(x => x.Amount)
})
.ToListAsync(ct);
// A session with no payments or movements gets an empty group from these lookups, so its totals
// come out as zero.
var payLookup = payments.ToLookup(p => p.SessionId);
var moveLookup = moves.ToLookup(m => m.SessionId);
return [.. list.Select(s =>
{
 var pay = payLookup[s.Id].ToList();
 var mv = moveLookup[s.Id].ToList();
 // Other covers every payment type except cash and card. TopUp is a net figure: loyalty top-ups of
 // 500 in and 200 out give 300.
 return new SessionTotals(s,
 CashLive: pay.Where(x => x.Type == PaymentType.Cash).Sum(x => x.Amount),
 Card: pay.Where(x => x.Type == PaymentType.CreditCard).Sum(x => x.Amount),
 Other: pay.Where(x => x.Type is not (PaymentType.Cash or PaymentType.CreditCard))
 .Sum(x => x.Amount),
 In: Moved(CashMovementKind.Manual, CashMovementType.In),
 Out: Moved(CashMovementKind.Manual, CashMovementType.Out),
 TopUp: Moved(CashMovementKind.LoyaltyTopUp, CashMovementType.In)
 - Moved(CashMovementKind.LoyaltyTopUp, CashMovementType.Out));
 decimal Moved(CashMovementKind kind, CashMovementType type) =>
 mv.Where(x => x.Kind == kind && x.Type == type).Sum(x => x.Amount);
})];
}
/// <summary>Zbir razlika zatvorenih smena za jedan period: broj smena,
/// neto razlika, višak i manjak.</summary>
internal static CashPeriodRowDto PeriodRow(
string label, DateOnly start, IEnumerable<CashSessionRowDto> rows)
{
// Valid only for closed rows, because ToRow leaves Difference null for open sessions and `.Value`
// would throw.
var k = rows.Select(r => r.Difference!.Value).ToList();
// Differences of 50, -20 and -30 give count 3, net 0, overage 50 and shortage 50.
return new(label, start, k.Count, k.Sum(),
k.Where(v => v > 0).Sum(),
-k.Where(v => v < 0).Sum());
}
public async Task<CashReportDto> ReportAsync(
ClaimsPrincipal user, ExecReportFilter requested,
CancellationToken ct)
{
var today = await clock.GetBusinessDateAsync(db, ct);
var f = ExecReportFilters.Normalize(requested, today);
var userId = ResolveUserScope(user, f.UserId);
var settings2 = await settings.GetAsync(db, ct);
var rs = await reportSettings.GetAsync(ct);
var threshold = rs.CashDifferenceThreshold;
var sessions = await LoadTotalsAsync(SessionsIn(f.From, f.To, userId), ct);
// A closed row is flagged when the absolute difference is strictly greater than the threshold.
var rows = sessions.Select(x => ToRow(x, threshold)).ToList();
var closed = rows.Where(r => r.Status == Galvotec.Pos.Contracts.CashSessionStatus.Closed)
.ToList();
// Differences of -10, -40 and 20 give shortage 50, average round(-30 / 3) = -10, two shortages,
// and a largest shortage of 40; with no shortages that last value is 0. Users with the largest
// shortage come first, and ties are sorted by name.
var users = closed.GroupBy(r => r.OpenedByUserId)
.Select(g =>
{
var diffs = g.Select(r => r.Difference!.Value).ToList();
var negs = diffs.Where(d => d < 0).ToList();
return new CashUserRowDto(
g.Key,
g.First().OpenedByName,
g.Count(), diffs.Sum(),
diffs.Where(d => d > 0).Sum(),
-negs.Sum(),
MoneyMath.Round(diffs.Sum() / g.Count()),
negs.Count,
negs.Count == 0 ? 0 : -negs.Min());
})
.OrderByDescending(u => u.ShortageTotal)
.ThenBy(u => u.Name, StringComparer.CurrentCulture)
.ToList();
// Day buckets are keyed by business date, and month buckets by the bucket start, which MonthLabel
// formats.
var day = closed.GroupBy(r => r.BusinessDate)
.OrderBy(g => g.Key).Select(g => PeriodRow(ReportPeriods.BucketLabel(
g.Key, 0, ChartGranularity.Day), g.Key, g)).ToList();
var month = closed.GroupBy(r =>
ReportPeriods.BucketStart(r.BusinessDate, ChartGranularity.Month))
.OrderBy(g => g.Key)
.Select(g => PeriodRow(MonthLabel(g.Key), g.Key, g)).ToList();
var diffAll = closed.Select(r => r.Difference!.Value).ToList();
// The filter is returned with the resolved user id, so a restricted caller sees their own id.
return new(
settings2.CurrencyCode,
f with { UserId = userId },
threshold,
CanSeeOthers(user),
rows.Count,
closed.Count,
diffAll.Sum(),
diffAll.Where(v => v > 0).Sum(),
-diffAll.Where(v => v < 0).Sum(),
closed.Count(r => r.OverThreshold),
rows, users, day, month);
}
public async Task<CashSessionDetailDto?> SessionAsync(
ClaimsPrincipal user, Guid id, CancellationToken ct)
{
var s = await db.CashRegisterSessions.AsNoTracking()
.Include(x => x.Movements)
.Include(x => x.CountLines)
.FirstOrDefaultAsync(x => x.Id == id, ct)
?? throw new NotFoundException(nameof(CashRegisterSession), id);
// The check comes after loading, so an unknown id reports NotFound even to a restricted caller.
if (!CanSeeOthers(user) && s.OpenedByUserId != user.GetUserId())
throw new DomainException(ErrorCodes.PermissionDenied);
var threshold = (await reportSettings.GetAsync(ct))
.CashDifferenceThreshold;
// Koristi isti obračun kao lista (iz grupisanih plaćanja),
// da su iznosi isti i u listi i u detalju.
var row = (await LoadTotalsAsync(db.CashRegisterSessions.Where(
x => x.Id == id), ct)).Single();
var movements = s.Movements.OrderBy(m => m.CreatedAt)
.Select(m => new CashMovementRowDto(m.CreatedAt, m.Type,
m.Amount, m.Reason, m.UserName, m.Kind == CashMovementKind.LoyaltyTopUp))
.ToList();
// Count lines are shown only for closed sessions, largest denomination first.
var counts = s.Status == CashSessionStatus.Closed
? s.CountLines.OrderByDescending(c => c.Denomination)
.Select(c => new CashCountLineDto(c.Denomination, c.Count,
c.Amount)).ToList()
: [];
return new(ToRow(row, threshold), movements, counts);
}
/// <summary>Mesečni pregled razlika u kasi jednog zaposlenog za
/// knjigovodstvo; samo zatvorene smene.</summary>
public async Task<CashStatementDto?> StatementAsync(
ClaimsPrincipal user, Guid? userId, DateOnly? from, DateOnly? to,
CancellationToken ct)
{
// A statement always targets one user, and null is rejected even for OwnerCash callers.
if (userId == null) throw new DomainException(ErrorCodes.PermissionDenied);
var target = ResolveUserScope(user, userId)!.Value;
var today = await clock.GetBusinessDateAsync(db, ct);
// Missing dates reach Normalize as default(DateOnly).
var f = ExecReportFilters.Normalize(new ExecReportFilter
{
From = from.GetValueOrDefault(), To = to.GetValueOrDefault()
}, today);
var settings2 = await settings.GetAsync(db, ct);
var scope = await db.Users.AsNoTracking().Where(u => u.Id == target)
.Select(u => u.Name).FirstOrDefaultAsync(ct);
var sessions = await SessionsIn(f.From, f.To, target)
.AsNoTracking()
.Where(s => s.Status == CashSessionStatus.Closed)
.OrderBy(s => s.BusinessDate).ThenBy(s => s.OpenedAt)
.ToListAsync(ct);
// The name falls back to the one recorded on the first session, then to the fixed SysDiag value.
scope ??= sessions.FirstOrDefault()?.OpenedByName ?? SysDiag.jPg;
// Each month sums its own overage, shortage and net, and the statement totals are summed from the
// months.
var months = sessions.GroupBy(s =>
ReportPeriods.BucketStart(s.BusinessDate, ChartGranularity.Month))
.OrderBy(g => g.Key).Select(g =>
{
var rows = g.Select(s => new CashStatementRowDto(
s.BusinessDate, s.RegisterName, s.Id,
s.ExpectedCash, s.CountedCash, s.Difference,
s.CloseNote)).ToList();
return new CashStatementMonthDto(MonthLabel(g.Key), g.Key, rows,
rows.Where(r => r.Difference > 0).Sum(r => r.Difference),
-rows.Where(r => r.Difference < 0).Sum(r => r.Difference),
rows.Sum(r => r.Difference));
}).ToList();
return new(settings2.CurrencyCode, target, scope, f.From, f.To,
settings2.RestaurantName, months, sessions.Count,
months.Sum(m => m.Overage), months.Sum(m => m.Shortage),
months.Sum(m => m.Net));
}
private sealed record SessionTotals(CashRegisterSession S, decimal CashLive,
decimal Card, decimal Other, decimal In, decimal Out, decimal TopUp);
/// <summary>
/// c is the difference threshold. Open sessions take cash sales from live payment sums, leave
/// expected, counted and difference null, and are never flagged. Closed sessions use their stored
/// totals.
/// </summary>
private static CashSessionRowDto ToRow(SessionTotals b, decimal c)
{
var s = b.S;
var closed = s.Status == CashSessionStatus.Closed;
return new CashSessionRowDto(s.Id, s.BusinessDate, s.RegisterName,
s.Status, s.OpenedByUserId, s.OpenedByName, s.OpenedAt,
s.ClosedByUserId, s.ClosedByName, s.ClosedAt, s.OpeningCash,
closed ? s.CashSalesTotal : b.CashLive, b.Card, b.Other,
b.In, b.Out, b.TopUp,
closed ? s.ExpectedCash : null, closed ? s.CountedCash : null,
closed ? s.Difference : null,
OverThreshold: closed && Math.Abs(s.Difference) > c,
CloseNote: s.CloseNote);
}
private IQueryable<CashRegisterSession> SessionsIn(
DateOnly from, DateOnly to, Guid? userId)
{
// Both date bounds are inclusive, and a null userId leaves the query unfiltered by user.
var q = db.CashRegisterSessions.Where(x =>
x.BusinessDate >= from && x.BusinessDate <= to);
if (userId is Guid u)
q = q.Where(x => x.OpenedByUserId == u);
return q;
}
}
