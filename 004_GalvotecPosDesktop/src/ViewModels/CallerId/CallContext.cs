namespace Galvotec.Pos.Desktop.ViewModels.CallerId;

/// <summary>Arama geldiğinde kasanın bulunduğu ekran; arama kartı yalnız ana ekranda açılır.</summary>
public enum CallContext
{
    Main,
    Order,
    Payment,
    Dialog
}
