namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// Status for en parring.
/// </summary>
public sealed record MenuBoardPairPoll(
    string Status,
    string? ScreenKey = null);
