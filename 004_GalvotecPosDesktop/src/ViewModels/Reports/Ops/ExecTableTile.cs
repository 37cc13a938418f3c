/*
 * Holds one table's position, size, level and text for drawing it as a tile.
 */
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed record ExecTableTile(
    TableRowDto Row,
    double Left,
    double Top,
    double Width,
    double Height,
    int Level,
    string Label,
    string Value)
{
    /// <summary>
    /// True for levels 3 and above.
    /// </summary>
    public bool InverseText => Level >= 3;
}
