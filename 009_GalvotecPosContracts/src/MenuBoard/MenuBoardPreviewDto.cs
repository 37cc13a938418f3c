namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// Preview-token med udløbstidspunkt.
/// </summary>
public sealed record MenuBoardPreviewDto(string Token, DateTimeOffset ExpiresAt);
