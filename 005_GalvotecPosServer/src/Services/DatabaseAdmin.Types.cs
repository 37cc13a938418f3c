/*
 * Database administration contract: it resolves whether admin work is direct, delegated or
 * unavailable, and restores a backup file by replacing or creating the database.
 */
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Services;

public enum DatabaseAdminMode { Direct, Delegated, Unavailable }

public interface IDatabaseAdmin
{
    Task<DatabaseAdminMode> ResolveAsync(CancellationToken ct);
    Task RestoreReplaceAsync(string bakPath, CancellationToken ct);
    Task RestoreCreateAsync(string bakPath, CancellationToken ct);
}
