/*
 * Checks that the audit log hash chain is unbroken and that each stored business day close still
 * matches that date's closed orders. VerifyAsync runs the chain walk first and the close
 * comparison second, on the same context, and merges both into one result. Its Reason prefers the
 * chain failure over the close mismatch. VerifyChainAsync reads the log in sequence order so each
 * slice is verified against the final hash of the slice before it.
 */
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed class IntegrityService
{
    /// <summary>
    /// Rows per read, which bounds memory while walking a log of any length.
    /// </summary>
    private const int SliceSize = 5_000;
    private readonly PosDbContext _db;
    private readonly TimeProvider _time;

    public IntegrityService(PosDbContext db, TimeProvider time)
    {
        _db = db;
        _time = time;
    }

    public async Task<AuditVerifyResultDto> VerifyAsync(CancellationToken ct)
    {
        AuditChainResult chainResult = await VerifyChainAsync(ct);
        IReadOnlyList<DateOnly> closesWrong = await FindDriftedClosesAsync(ct);
        // Valid only when both checks pass; an intact chain with one drifted day still yields
        // IsValid false, with that day listed.
        return new AuditVerifyResultDto(
            IsValid: chainResult.IsValid && closesWrong.Count == 0,
            CheckedCount: chainResult.CheckedCount,
            BrokenAtSequence: chainResult.BrokenAtSequence,
            Reason: chainResult.Reason
                    ?? (closesWrong.Count > 0 ? "Obračun dana ne odgovara izvornim podacima." : null),
            TamperedBusinessDays: closesWrong,
            VerifiedAt: _time.GetLocalNow());
    }

    public async Task<AuditChainResult> VerifyChainAsync(CancellationToken ct)
    {
        // The first slice is verified as starting at sequence 1 and linking to the chain's zero
        // hash.
        long lastSequence = 0;
        string previous = AuditChain.ZeroHash;
        long total = 0;

        // Reads the log in slices of SliceSize rows keyed by Sequence, carrying the last hash forward
        // so each slice links to the one before it.
        while (true)
        {
            // T-SQL on SQL Server; other providers (the SQLite stand-in) read the same slice with LINQ.
            List<AuditLog> slice = await (_db.Database.IsSqlServer()
                    ? _db.AuditLogs.FromSqlInterpolated(
                        $"SELECT TOP ({SliceSize}) * FROM [AuditLogs] WHERE [Sequence] > {lastSequence} ORDER BY [Sequence]")
                    : _db.AuditLogs.Where(a => a.Sequence > lastSequence).OrderBy(a => a.Sequence).Take(SliceSize))
                .AsNoTracking()
                .ToListAsync(ct);

            // An empty log ends the loop at once, so it counts as valid with zero rows checked.
            if (slice.Count == 0)
            {
                break;
            }

            AuditChainResult sliceResult = AuditChain.Verify(slice, previous, lastSequence + 1);
            if (!sliceResult.IsValid)
            {
                // Adds the rows from earlier slices so the count covers the whole walk; a failure
                // in the third slice reports 10,000 plus that slice's count.
                return sliceResult with { CheckedCount = total + sliceResult.CheckedCount };
            }

            total += sliceResult.CheckedCount;
            // The next slice must link to this slice's last hash and start right after its last
            // sequence.
            previous = slice[^1].Hash;
            lastSequence = slice[^1].Sequence;
        }

        return new AuditChainResult(IsValid: true, CheckedCount: total, BrokenAtSequence: null, Reason: null);
    }

    private async Task<IReadOnlyList<DateOnly>> FindDriftedClosesAsync(CancellationToken ct)
    {
        List<BusinessDay> closes = await _db.BusinessDays.AsNoTracking().ToListAsync(ct);
        HashSet<DateOnly> intactDays = [];

        var driftedDays = new List<DateOnly>();
        foreach (BusinessDay day in closes)
        {
            if (intactDays.Contains(day.Date))
            {
                continue;
            }

            // Grouping on a constant lets the database return the count and the sum in one query;
            // a day with no closed orders yields null.
            var summary = await _db.Orders
                .AsNoTracking()
                .Where(o => o.BusinessDate == day.Date && o.Status == OrderStatus.Closed)
                .GroupBy(_ => 1)
                .Select(g => new { Count = g.Count(), Total = g.Sum(x => x.TotalAmount) })
                .FirstOrDefaultAsync(ct);

            // Null becomes zero count and zero total, so a stored close of 0 orders and 0 sales
            // still matches.
            int actualCount = summary?.Count ?? 0;
            decimal actualTotal = summary?.Total ?? 0m;

            // A day drifts if its own intact flag is false or if either stored figure differs from
            // the recomputed one.
            if (!day.IsIntact || actualCount != day.ClosedOrderCount || actualTotal != day.NetSales)
            {
                driftedDays.Add(day.Date);
            }
        }

        return driftedDays;
    }
}
