/*
 * Builds three Insights sections: printer queue health, a map from local to central product ids,
 * and a purchasing summary. Printing and purchasing are resolved as optional services, so a
 * missing one yields NotConfigured or null instead of an error.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Arma el snapshot en vivo de Insights. Cada seccion se calcula
/// aislada y unos segundos cacheada para no golpear la BD con cada vista
/// abierta.
/// </summary>
public sealed partial class InsightsSnapshotBuilder
{
    // Its database, services, licence and clock are the fields set in InsightsSnapshotBuilder.cs.

    private async Task<InsightsPrinterHealth> BuildPrinterHealthAsync(CancellationToken ct)
    {
        // A missing PrintingHost and an empty printer list are treated the same way, as
        // NotConfigured.
        var host = _services.GetService<PrintingHost>();
        if (host is null || host.Settings.Printers.Count == 0)
            return new InsightsPrinterHealth { Status = InsightsHealthStatus.NotConfigured };

        try
        {
            var jobs    = await host.Service.Queue.GetJobsAsync(null, ct);
            // The clock is read once, so every job is checked for being stuck against the same
            // instant.
            var now     = _time.GetUtcNow();
            var pending = jobs.Count(j => j.Status == PrintJobStatus.Pending);
            var stuck   = jobs.Count(j => IsStuckJob(j, now));
            var failed  = jobs.Count(j => j.Status == PrintJobStatus.Failed);

            // Pending jobs alone never raise Warning; for example, 3 pending, 0 failed and 0 stuck
            // give Ok. The stuck count only affects Status and is not reported.
            return new InsightsPrinterHealth
            {
                Status      = failed > 0 || stuck > 0 ? InsightsHealthStatus.Warning : InsightsHealthStatus.Ok,
                PendingJobs = pending,
                FailedJobs  = failed,
            };
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from reading the queue still yields Warning, but with
            // no job counts set.
            return new InsightsPrinterHealth { Status = InsightsHealthStatus.Warning };
        }
    }

    private async Task<Dictionary<Guid, Guid>> LoadCentralProductMapAsync(CancellationToken ct)
    {
        // Keys are LocalId, so two product links with the same LocalId make ToDictionaryAsync
        // throw.
        return await _db.CentralMenuLinks
            .AsNoTracking()
            .Where(l => l.Kind == CentralMenuKind.Product)
            .ToDictionaryAsync(l => l.LocalId, l => l.CentralId, ct);
    }

    private async Task<PurchaseSuggestionSummaryDto?> BuildPurchasingAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Without the Inventory licence, or without a registered PurchasingService, the section is
        // null.
        if (!_license.Has(LicenseModule.Inventory))
            return null;

        var purchasing = _services.GetService<PurchasingService>();
        if (purchasing is null)
            return null;

        // SummaryAsync is wrapped in a lambda, so it runs only when AttachSlow invokes it.
        return await AttachSlow("purchasing", () => purchasing.SummaryAsync(10, ct), "purchasing-summary", now);
    }
}
