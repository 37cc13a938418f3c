using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Yuvarlama önizlemesinde bir ürünün eski ve yeni fiyatı.</summary>
public sealed record PriceChangePreviewRow(string Name, decimal OldPrice, decimal NewPrice)
{
    /// <summary>
    /// Both prices are always formatted as TRY, whatever currency the menu uses.
    /// </summary>
    public string OldText => Money.Format(OldPrice, "TRY");
    public string NewText => Money.Format(NewPrice, "TRY");
}

/// <summary>Adım seçicideki bir seçenek — değer ile ekranda görünen yazı yan yana.</summary>
public sealed record RoundingChoice(decimal Value, string Text);
