namespace Galvotec.Pos.Printing.Text;

/// <summary>Satır hizası; sayısal değer ESC a n'nin n'idir (0 sol, 1 orta, 2 sağ).</summary>
public enum TextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}
