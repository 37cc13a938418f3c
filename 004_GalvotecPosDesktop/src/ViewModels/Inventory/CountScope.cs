namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Sayım kapsamı: hangi ürünlerin sayıma yükleneceği.</summary>
public enum CountScope
{
    /// <summary>Stoklu tüm ürünler (göz rahatlığı için makul üst sınır).</summary>
    All,

    /// <summary>Seçili stok grubundaki ürünler.</summary>
    Group,

    /// <summary>Kritik stok altındaki ürünler.</summary>
    Critical,

    /// <summary>Stoğu sıfır/negatif olan ürünler.</summary>
    Empty
}
