namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ürün kartının sekmeleri.</summary>
public enum ProductCardTab
{
    General,
    Options,
    Recipe,
    Other
}
