namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// The colour slots of one menu-board theme. Each colour is a <c>#RRGGBB</c>
/// hex string, so the record stays platform-free.
/// </summary>
public sealed record BoardThemeTokens(
    string Bg, string Bg2, string Card, string CardLine, string Title,
    string Text, string Muted, string Price, string OldPrice, string Accent,
    string CatLine, string Line, string BadgeBg, string BadgeText,
    string SoldBg, string SoldText, string Struck, string Band,
    string BandText, string Photo, string Mono);
