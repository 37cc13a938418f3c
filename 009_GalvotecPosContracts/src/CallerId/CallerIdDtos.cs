namespace Galvotec.Pos.Contracts.CallerId;

/// <summary>
/// Gelen çağrının kaynağı (POS_CALLERID_TZ.md §2).
/// </summary>
public enum CallerIdSourceKind
{
    /// <summary>
    /// Simulator is 0, so a default source reads as Simulator.
    /// </summary>
    Simulator = 0,      // simülatör / çevre birimi yok
    SerialLine = 1,     // seri arayüz (MODEM/GSM kartı)
    UdpBroadcast = 2,   // yayın dinleyicisi
    AndroidPhone = 3    // Android telefon
}

/// <summary>
/// Gelen çağrı kaydı durumu.
/// </summary>
public enum IncomingCallStatus
{
    /// <summary>
    /// Ringing is 0, the default value.
    /// </summary>
    Ringing = 0,        // çalıyor
    Answered = 1,       // yanıtlandı
    Missed = 2,         // cevapsız
    CalledBack = 3      // geri arandı
}

/// <summary>
/// Arayan müşterinin adresinin hizmet bölgesine göre durumu.
/// </summary>
public enum CallZoneStatus
{
    /// <summary>
    /// NotConfigured (0) is the default value and is kept distinct from Unknown (3).
    /// </summary>
    NotConfigured = 0,  // bölge tanımlı değil
    InZone = 1,         // içinde
    OutOfZone = 2,      // dışında
    Unknown = 3         // belirlenemedi
}
