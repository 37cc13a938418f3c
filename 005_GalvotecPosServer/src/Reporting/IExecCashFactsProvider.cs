/*
 * Produces ExecCashFacts for a given day, asynchronously and cancellably.
 */
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Reporting;

public interface IExecCashFactsProvider
{
    Task<ExecCashFacts> GetAsync(DateOnly today, CancellationToken ct);
}
