namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ödeme penceresine yansıtılacak fiscal sonuç türü
/// </summary>
public enum FiscalOutcomeKind
{
    /// <summary>
    /// Zero means there is no result to show in the payment window.
    /// </summary>
    None = 0,
    /// <summary>Kart reddedildi</summary>
    CardDeclined = 1,
    /// <summary>Cihaz meşgul, komut uygulanmadı</summary>
    Busy = 2,
    /// <summary>Sonuç belirsiz; durum sorgulanıp kurtarma yapılmalı</summary>
    RecoveryRequired = 3,
    /// <summary>Bu cihazda fiscal yazıcı ayarlanmamış, işlem denenmedi</summary>
    NotConfigured = 4,
    /// <summary>Teknik hata</summary>
    Failed = 5,
    /// <summary>Cihazda açık fiş var; kapatılmadan yeni satış başlatılamaz</summary>
    OpenReceiptOnDevice = 6,
}
