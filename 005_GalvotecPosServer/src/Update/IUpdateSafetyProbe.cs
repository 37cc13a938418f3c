/*
 * Takes a snapshot of the conditions that bear on update safety.
 */
namespace Galvotec.Pos.Server.Update;

public interface IUpdateSafetyProbe
{
    Task<UpdateSafetySnapshot> SnapshotAsync(CancellationToken ct);
}
