namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Belgeler ekranının çalışma aşaması.</summary>
public enum DocumentsMode
{
    /// <summary>Belge listesi (filtreler, arama).</summary>
    List,

    /// <summary>Yeni belge: tür seç → satırları gir → kaydet.</summary>
    New,

    /// <summary>Belge detayı (salt-okunur satırlar).</summary>
    Detail
}
