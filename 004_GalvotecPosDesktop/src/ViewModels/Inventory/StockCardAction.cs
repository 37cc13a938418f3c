namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Stok kartında seçilen hareket/işlem türü.</summary>
public enum StockCardAction
{
    /// <summary>İşlem seçilmemiş, sadece okuma.</summary>
    None,

    /// <summary>Stok girişi (mal girişi).</summary>
    In,

    /// <summary>Stok çıkışı (sayılmış fire/sayım etkisi).</summary>
    Out,

    /// <summary>Stoğu sayıma eşitle (fark kadar adlandırılmış hareket).</summary>
    Adjust,

    /// <summary>Ortalama maliyeti manuel güncelle (fatura portalı değeri ezer).</summary>
    Cost
}
