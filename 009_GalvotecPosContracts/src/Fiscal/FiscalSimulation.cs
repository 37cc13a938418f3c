/*
 * Plain data shapes for fiscal simulation and job tracking: a request naming the next scenario,
 * its reply with the pending one, an abort result, and a job snapshot with timing, error and
 * receipt fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Fiscal;

public sealed record FiscalSimulateRequest
{
    /// <summary>
    /// Annotation validation rejects integers that are not defined FiscalSimulationScenario
    /// members, and required forces callers to set Next.
    /// </summary>
    [EnumDataType(typeof(FiscalSimulationScenario))]
    public required FiscalSimulationScenario Next { get; init; }
}

public sealed record FiscalSimulateResponse(FiscalSimulationScenario Pending, string? Message);

public sealed record FiscalAbortResultDto(bool Requested, string Message);

public sealed record FiscalJobDto(
    Guid JobId,
    Guid OrderId,
    int OrderNo,
    FiscalJobKind Kind,
    FiscalJobStatus Status,
    string? Phase,
    int CardPaymentCount,
    int ExpectedMaxSeconds,
    int ElapsedSeconds,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string? ErrorCode,
    string? ErrorMessage,
    string? ReceiptNo,
    Guid? PaymentId);
