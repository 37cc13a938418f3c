/*
 * Loads and stores the report settings used for staffing rules and the cash difference threshold.
 * Only the first row is read or written. GetAsync returns a detached copy or
 * ReportSettings.Defaults(). SaveAsync checks the OwnerCash permission, inserts the row when the
 * table is empty or updates it otherwise, commits, and maps the result through ToDto.
 */
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting.Ops;

// podesavanja izvestaja, sa default-om kad red ne postoji
public sealed class ExecReportSettingsService(PosDbContext db, OpContextFactory contexts)
{
    /// <summary>
    /// AsNoTracking means edits to the returned object are never saved, and the defaults are not
    /// written to the database.
    /// </summary>
    public async Task<ReportSettings> GetAsync(CancellationToken ct) =>
        await db.ReportSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? ReportSettings.Defaults();

    public async Task<ExecReportSettingsDto> GetDtoAsync(CancellationToken ct) => ToDto(await GetAsync(ct));

    public async Task<ExecReportSettingsDto> SaveAsync(ExecReportSettingsRequest r, CancellationToken ct)
    {
        var user = await contexts.CreateAsync(/*<a:Namespace>*/aua.ezu.aGq/*</a:Namespace>*/, false, ct);
        // The permission is checked before the settings row is loaded or changed.
        user.Require(Permission.OwnerCash);
        // This query is tracked, so the changes made by Update are picked up by SaveChangesAsync.
        var row = await db.ReportSettings.FirstOrDefaultAsync(ct);
        if (row is null)
        {
            row = new ReportSettings(r.MaxTablesPerWaiter, r.MaxOrdersPerCashierHour, r.MinWaiters,
                r.MinCashiers, r.CashDifferenceThreshold);
            db.ReportSettings.Add(row);
        }
        else
        {
            row.Update(r.MaxTablesPerWaiter, r.MaxOrdersPerCashierHour, r.MinWaiters, r.MinCashiers,
                r.CashDifferenceThreshold);
        }
        await db.SaveChangesAsync(ct);
        return ToDto(row);
    }

    /// <summary>
    /// The cash threshold is left out here; ToDto adds it next to these rules.
    /// </summary>
    public static StaffingRulesDto Rules(ReportSettings s)
    {
        return new StaffingRulesDto(s.MaxTablesPerWaiter, s.MaxOrdersPerCashierHour, s.MinWaiters, s.MinCashiers);
    }

    public static ExecReportSettingsDto ToDto(ReportSettings s)
    {
        return new ExecReportSettingsDto(Rules(s), s.CashDifferenceThreshold);
    }
}
