/*
 * Provides the menu snapshot, or null if there is none, and the table list for QR menus.
 */
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Server.QrMenu;

public interface IQrMenuSource
{
    Task<MenuSnapshotDto?> GetMenuAsync(CancellationToken ct);

    Task<IReadOnlyList<QrTableSource>> GetTablesAsync(CancellationToken ct);
}
