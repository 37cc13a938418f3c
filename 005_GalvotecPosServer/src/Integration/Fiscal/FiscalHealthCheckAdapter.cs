/*
 * Reports the fiscal device's status as an ASP.NET Core health check. All instances share one
 * in-flight status query, started under a lock only when none is running. Each check waits for
 * that query for at most the response budget. If the query does not finish in time, the last
 * successful status is used instead. The DTO's health value then sets the result status, and
 * vendor, connection and simulator details are attached as data.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// <see cref="IFiscalGateway.GetStatusAsync"/> sonucunu ASP.NET Core'un
/// <see cref="IHealthCheck"/> sözleşmesine uyarlar; yazarkasa cihaz/kanal durumu
/// ayrı bir sağlık bileşeni olarak raporlanır.
/// </summary>
public sealed class FiscalHealthCheckAdapter : IHealthCheck
{
    // Aynı anda tek bir paylaşılan durum sorgusu çalışır; sorgu bu bekleme penceresinde
    // bitmezse son bilinen durum döndürülür. Başarılı her sorgu son durumu günceller.
    internal static readonly TimeSpan QueryResponseBudget = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Guards the check-and-replace of the shared query task so that concurrent checks start at
    /// most one query.
    /// </summary>
    private static readonly object ResponseSync = new();
    /// <summary>
    /// This field is static, so every adapter instance, and every gateway injected into one, shares
    /// the same pending query.
    /// </summary>
    private static Task<FiscalStatusDto?>? response;
    /// <summary>
    /// Holds the most recent successful result, even after many slow or failed queries.
    /// </summary>
    private static FiscalStatusDto? lastSnapshot;

    private readonly IFiscalGateway fiscal;

    public FiscalHealthCheckAdapter(IFiscalGateway fiscal) => this.fiscal = fiscal;

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        Task<FiscalStatusDto?> active;
        lock (ResponseSync)
        {
            // The query is created with CancellationToken.None, so one caller's cancellation
            // cannot abort a query that other checks are awaiting.
            if (response == null || response.IsCompleted)
                response = fiscal.GetStatusAsync(CancellationToken.None).ContinueWith(
                    t =>
                    {
                        if (t.IsCompletedSuccessfully)
                            lastSnapshot = t.Result;
                        // GetResult rethrows the original exception, so a failed gateway call
                        // leaves the shared task faulted rather than returning null.
                        return t.GetAwaiter().GetResult();
                    },
                    TaskScheduler.Default);
            active = response;
        }

        // Cancelling the caller's token ends the delay early, and the check then falls back to the
        // snapshot.
        var completed = await Task.WhenAny(active, Task.Delay(QueryResponseBudget, cancellationToken))
            .ConfigureAwait(false);
        // A timeout, a fault or a cancellation all fall back to lastSnapshot, so a slow query
        // still reports the last known state.
        var dto = completed == active && active.IsCompletedSuccessfully ? active.Result : lastSnapshot;
        if (dto == null)
            return HealthCheckResult.Degraded("Yazarkasa durumu okunamadı.");

        var data = new Dictionary<string, object>
        {
            ["vendor"] = dto.Vendor,
            ["connectionState"] = dto.ConnectionState,
            ["simulator"] = dto.IsSimulator,
        };

        // Any health value other than Healthy or Degraded uses the failure status configured at
        // registration.
        return dto.Health switch
        {
            FiscalHealthStatus.Healthy => HealthCheckResult.Healthy(dto.Description, data),
            FiscalHealthStatus.Degraded => HealthCheckResult.Degraded(dto.Description, data: data),
            _ => new HealthCheckResult(context.Registration.FailureStatus, dto.Description, data: data),
        };
    }
}
