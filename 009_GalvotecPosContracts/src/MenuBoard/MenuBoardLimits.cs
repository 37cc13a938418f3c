namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>Menü ekranı sınırları: dikey ekranın görüntüsü 0, 90 ya da 270 derece döndürülebilir.</summary>
public static class MenuBoardLimits
{
    public static readonly IReadOnlyList<int> Rotations = [0, 90, 270];
}
