namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Menü bölümünün çalışma modu; Editor dışındakiler Geri ile editöre döner.</summary>
public enum MenuMode
{
    Editor,
    Templates,
    Paste,
    PriceChange,
    ScaleBarcode
}
