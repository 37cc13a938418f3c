/*
 * Declares one cancellable asynchronous probe operation that returns no value.
 */
namespace Galvotec.Pos.Server.Infrastructure;

public interface IDatabaseProbe
{
    Task ProbeAsync(CancellationToken ct);
}
