/*
 * Declares one cancellable asynchronous initialization step that returns no value.
 */
namespace Galvotec.Pos.Server.Infrastructure;

public interface IServerInitializer
{
    Task InitializeAsync(CancellationToken ct);
}
