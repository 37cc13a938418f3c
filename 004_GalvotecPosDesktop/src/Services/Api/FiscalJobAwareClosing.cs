using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Kapanış sonucu: sipariş dto’su + (varsa) fiskal iş. İş bekliyorsa iş Pending döner.</summary>
public sealed record CloseOrderOutcome(OrderDto Order, FiscalJobDto? Job)
{
    /// <summary>
    /// True only when a job exists and its status is Pending; a null Job counts as not pending.
    /// </summary>
    public bool IsPending => Job is { Status: FiscalJobStatus.Queued or FiscalJobStatus.Running };
}

/// <summary>
/// Job has no setter, so only shown constructors could set it.
/// </summary>
public sealed class FiscalJobPendingException : Exception
{
    public FiscalJobDto Job { get; }

    /// <summary>The close left its fiscal job unfinished; <paramref name="job"/> is the job to follow.</summary>
    public FiscalJobPendingException(FiscalJobDto? job)
        : base("Mali iş henüz tamamlanmadı.")
    {
        Job = job!;
    }
}
