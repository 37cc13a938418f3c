/*
 * Immutable heartbeat record from a player; every property is nullable, so a player can omit any
 * field.
 */
namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// Heartbeat fra player.
/// </summary>
public sealed record MenuBoardHeartbeat
{
    public string? ContentVersion { get; init; }
    public string? PlayerVersion { get; init; }
    public string? PlayerKind { get; init; }
    public string? NowPlaying { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// Nullable, so an unreported size stays distinct from zero.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
}
