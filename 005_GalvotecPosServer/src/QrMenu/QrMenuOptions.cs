namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR Menü bulut köprüsü ayarları (appsettings "QrMenu" bölümü).
/// </summary>
public sealed class QrMenuOptions
{
    /// <summary>
    /// Configuration section name binding these options.
    /// </summary>
    public const string Section = "QrMenu";

    /// <summary>Bulut sunucusu taban adresi.</summary>
    public string CloudUrl { get; set; }

    /// <summary>Müşterinin tarayacağı genel taban adres.</summary>
    public string PublicBaseUrl { get; set; } = DefaultPublicBaseUrl;

    /// <summary>Ayar boş bırakılınca kullanılan genel menü adresi.</summary>
    public const string DefaultPublicBaseUrl = "https://zalvevex.app";

    /// <summary>Yoklama aralığı (sn).</summary>
    public int PollSeconds { get; set; } = 30;

    /// <summary>Bulut isteği zaman aşımı (sn).</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Ardışık hatada bekleme aralığının tavanı (sn).</summary>
    public int MaxBackoffSeconds { get; set; } = 60;

    /// <summary>Kalp atışı aralığı (saat).</summary>
    public int HeartbeatHours { get; set; } = 12;

    /// <summary>Arka plan işinin çalışıp çalışmayacağı.</summary>
    public bool BackgroundEnabled { get; set; } = true;
}
