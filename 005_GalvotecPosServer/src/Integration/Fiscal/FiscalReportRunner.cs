using System.Text.Json;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Runs the device's X and Z reports one at a time and files each printed report
/// (<see cref="FiscalReportRecord"/>). A run is not tied to the caller: once started it finishes
/// even when the caller stops waiting. A Z report passes the last filed Z to the device as its
/// baseline.
/// </summary>
public sealed class FiscalReportRunner(
    IFiscalGateway gateway, IServiceScopeFactory scopes, ILogger<FiscalReportRunner> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task<FiscalReportOutcome> RunXAsync(OpContext ctx)
        => RunAsync(isZ: false, DateOnly.FromDateTime(ctx.Now.LocalDateTime), ctx);

    public Task<FiscalReportOutcome> RunZAsync(DateOnly businessDate, OpContext ctx)
        => RunAsync(isZ: true, businessDate, ctx);

    private async Task<FiscalReportOutcome> RunAsync(bool isZ, DateOnly businessDate, OpContext ctx)
    {
        // A second report while one is printing is refused rather than queued behind it.
        if (!await _gate.WaitAsync(0))
            return new FiscalReportOutcome(false, null, null, null, null,
                "Başka bir rapor alınıyor; biraz sonra yeniden deneyin.", FiscalOutcomeKind.Busy);
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            FiscalReportOutcome outcome;
            if (isZ)
            {
                var last = await db.FiscalReports.AsNoTracking()
                    .Where(r => r.IsZReport)
                    .OrderByDescending(r => r.TakenAt)
                    .Select(r => new { r.ZNo, r.TakenAt })
                    .FirstOrDefaultAsync(CancellationToken.None);
                outcome = await gateway.PrintZReportAsync(
                    last is null ? null : new FiscalZBaseline(last.ZNo, last.TakenAt), CancellationToken.None);
            }
            else
            {
                outcome = await gateway.PrintXReportAsync(CancellationToken.None);
            }

            if (outcome is { Success: true, Report: { } report })
            {
                db.FiscalReports.Add(new FiscalReportRecord(
                    Ids.New(), isZ, businessDate, outcome.ZNo ?? report.ZNo, outcome.EkuNo ?? string.Empty,
                    gateway.DeviceId, gateway.Vendor, report.Totals.Total, report.ReceiptCount,
                    JsonSerializer.Serialize(report, PosJson.Options), ctx.Now,
                    ctx.UserId == Guid.Empty ? null : ctx.UserId));
                await db.SaveChangesAsync(CancellationToken.None);
            }
            else if (!outcome.Success)
            {
                logger.LogWarning("Fiscal {Kind} report failed: {Kind2} {Error}", isZ ? "Z" : "X", outcome.Kind, outcome.Error);
            }
            return outcome;
        }
        finally { _gate.Release(); }
    }
}
