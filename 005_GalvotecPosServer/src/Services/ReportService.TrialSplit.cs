/*
 * Adds to ReportService a nested immutable record with value equality, holding a flag, a count and
 * a decimal total.
 */
namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    public sealed record TrialSplit(bool IsTrialPeriod, int ExcludedCount, decimal ExcludedTotal);
}
