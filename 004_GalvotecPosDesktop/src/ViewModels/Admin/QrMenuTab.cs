namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>QR menü bölümünün sekmeleri; ilk sekme yayın ve ayarlardır.</summary>
public enum QrMenuTab
{
    Publish,
    Tables,
    Products
}
