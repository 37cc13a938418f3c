namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>PIN kurtarma akışının adımları.</summary>
public enum PinRecoveryStep
{
    /// <summary>Bootstrap + cihaz uygunluk kontrolü.</summary>
    Loading,

    /// <summary>Bulut / manuel / teknik destek seçimi.</summary>
    Choose,

    /// <summary>OTP girişi (e-posta veya WhatsApp).</summary>
    CloudCode,

    /// <summary>Destek bekleme ekranı + otomatik poll.</summary>
    Support,

    /// <summary>Manuel 16-hex kurtarma kodu girişi (yedek).</summary>
    RecoveryCode,

    /// <summary>Yeni PIN belirle.</summary>
    NewPin,

    /// <summary>Tamam — dialog kapatılıyor.</summary>
    Done
}
