namespace Galvotec.Pos.Contracts.Auth;

/// <summary>
/// Cihaz bütünlük doğrulamasının sonucu. Sayısal değerler POS build'leri arasında sözleşmedir.
/// </summary>
public enum DeviceIntegrityVerdict
{
    /// <summary>İmza doğrulanabildi ve onaylandı.</summary>
    Verified = 1,
    /// <summary>Geliştirici imzası; yayın sertifikasına karşı doğrulanmaz.</summary>
    UnsignedDevelopmentBuild = 2,
    /// <summary>İmza uyuşmadı; yayın APK'sı değişmiş olabilir.</summary>
    Tampered = 3
}
