/*
 * Holds a stored response, pending fiscally only with a job id and status 202.
 */
namespace Galvotec.Pos.Server.Infrastructure;

public sealed record IdempotencyEntry(
    string Fingerprint,
    int StatusCode,
    string ResponseJson,
    Guid? FiscalJobId = null)
{
    public bool IsFiscalPending => FiscalJobId.HasValue && StatusCode == 202;
}
