/*
 * Creates a backup before an update and returns a string.
 */
namespace Galvotec.Pos.Server.Update;

public interface IPreUpdateBackup
{
    Task<string> CreateAsync(CancellationToken ct);
}
