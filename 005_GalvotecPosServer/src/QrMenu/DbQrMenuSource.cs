/*
 * Serves QR menu data from the database, creating a fresh async scope on every call so that scoped
 * services are disposed when the call ends. The menu comes from MenuService's snapshot, and tables
 * come from PosDbContext.
 */
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// Produkcyjne źródło danych QR Menu oparte na bazie danych.
/// </summary>
public sealed class DbQrMenuSource : IQrMenuSource
{
    private readonly IServiceScopeFactory _scopes;

    public DbQrMenuSource(IServiceScopeFactory scopes) => _scopes = scopes;

    /// <inheritdoc />
    public async Task<MenuSnapshotDto> GetMenuAsync(CancellationToken ct)
    {
        // Disposing the scope also disposes the resolved MenuService, so only the returned
        // snapshot outlives this call.
        await using var scope = _scopes.CreateAsyncScope();
        var cache = scope.ServiceProvider.GetRequiredService<MenuService>();
        var entry = await cache.GetSnapshotAsync(ct);
        return entry.Snapshot;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<QrTableSource>> GetTablesAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var areas = await db.Areas.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        // Tables in this set are listed even when inactive, so they stay reachable through QR.
        var passive = await QrMenuStore.GetPassiveTablesAsync(db, ct);

        var rows = await db.Tables.AsNoTracking()
            .Where(t => t.IsActive || passive.Contains(t.Id))
                                              .OrderBy(t => t.SortOrder).ThenBy(t => t.Name)
            .Select(t => new { t.Id, t.Name, t.AreaId, t.IsActive })
            .ToListAsync(ct);

        // An AreaId missing from the dictionary yields the default value. The last argument is
        // true exactly for tables included only because they were passive.
        return rows.Select(t => new QrTableSource(t.Id, t.Name, areas.GetValueOrDefault(t.AreaId), !t.IsActive)).ToList();
    }
}
