namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// Start på parring af en ny skærm.
/// </summary>
public sealed record MenuBoardPairStart(
    string PairingId,
    string Code,
    string Secret,
    DateTimeOffset ExpiresAt,
    int PollSeconds);
