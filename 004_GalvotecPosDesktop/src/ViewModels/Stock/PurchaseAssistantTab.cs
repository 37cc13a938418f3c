namespace Galvotec.Pos.Desktop.ViewModels.Stock;

/// <summary>Alış asistanı görünüm sekmeleri.</summary>
public enum PurchaseAssistantTab
{
    /// <summary>Tek cihaz: alarmın suggestion'ları (min stok + ETA).</summary>
    Suggestions,
    /// <summary>Cihaz bazlı taslak yönetimi.</summary>
    Drafts,
    /// <summary>Hesaplama parametreleri (formül/cover/komşu).</summary>
    Settings
}
