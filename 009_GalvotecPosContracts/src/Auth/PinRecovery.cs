namespace Galvotec.Pos.Contracts.Auth;

/// <summary>
/// PIN Unutma (POS_PIN_RECOVERY_TZ.md §12).
/// </summary>
public static class PinRecoveryApi
{
    /// <summary>Kullanılabilir kurtarma yöntemleri.</summary>
    public const string Options = "/api/v1/auth/recovery/options";

    /// <summary>Bulut kod yolunu başlatır.</summary>
    public const string CloudStart = "/api/v1/auth/recovery/cloud/start";

    /// <summary>Doğrulama kodunu gönderir.</summary>
    public const string CloudVerify = "/api/v1/auth/recovery/cloud/verify";

    /// <summary>Doğrulama durumu.</summary>
    public const string CloudStatus = "/api/v1/auth/recovery/cloud/status";

    /// <summary>İnternetsiz kurtarma kodu yolu.</summary>
    public const string RecoveryCode = "/api/v1/auth/recovery/code";

    /// <summary>Doğrulanmış kurtarma bileti ile PIN'i belirler.</summary>
    public const string Complete = "/api/v1/auth/recovery/complete";

    /// <summary>Yeni kurtarma kodunu üretir.</summary>
    public const string AdminRecoveryCode = "/api/v1/auth/recovery-code";

    /// <summary>Kurtarma kodu karakter sayısı.</summary>
    public const int RecoveryCodeLength = 24;
}

/// <summary>Doğrulama yöntemi kimlikleri.</summary>
public static class PinRecoveryMethods
{
    /// <summary>Bulut kod yolu.</summary>
    public const string CloudCode = "cloud-code";

    /// <summary>Destek yolu.</summary>
    public const string Support = "support";

    /// <summary>İnternetsiz kurtarma kodu yolu.</summary>
    public const string RecoveryCode = "recovery-code";
}
