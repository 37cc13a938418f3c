/*
 * Immutable screen-creation record; the enum properties default to their zero member when not set.
 */
namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// Skærmoprettelse.
/// </summary>
public sealed record MenuBoardScreenRequest
{
    public string Name { get; init; } = "";
    public ScreenOrientation Orientation { get; init; }
    public int Rotation { get; init; }
    public SoldOutDisplay SoldOut { get; init; }
    public BoardTheme Theme { get; init; }
    /// <summary>
    /// Group, schedule and playlist are optional links; null leaves each one unset.
    /// </summary>
    public Guid? GroupId { get; init; }
    public Guid? ScheduleId { get; init; }
    public Guid? PlaylistId { get; init; }
}
