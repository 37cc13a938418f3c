using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>
/// Tesis terminalini muhasebe ajanına, client modunda kayıtlı pair kodu ile yetkilendirir.
/// Server modundaki tesisler zaten kendi ajanlarını çalıştırdığı için bu işlem gerekmez;
/// terminallerin ajana ulaşması içinse ajanın kendi PC'sinde çalışıyor olması gerekir.
/// </summary>
public interface ITerminalPairing
{
    /// <summary>
    /// Verilen adresteki ajanın pairing API'sini konuşup konuşmadığını sorar:
    /// true = konuşuyor (eski ajanlarda yok), false = ağa erişilemiyor,
    /// null = uç var ama tavır bozuk (sertifika hatası vb.).
    /// </summary>
    Task<bool?> IsSupportedAsync(string serverUrl, CancellationToken ct);

    /// <param name="confirmFingerprint">Sertifika belirlenip kayda geçirilmeden önce,
    /// 16 hex fingerprint'i yansıtıp onay ister; false dönülürse terminal bağlanmaz.</param>
    Task<PairingResult> PairAsync(string serverUrl, string code, string deviceName, CancellationToken ct,
        Func<string, CancellationToken, Task<bool>>? confirmFingerprint = null);
}

/// <summary>Eşleme denemesinin sonucu; UI bunu kullanıcı diline çevirir.</summary>
public sealed record PairingResult(
    PairingOutcome Outcome,
    string? ServerUrl = null,
    string? CertificateSha256 = null,
    DeviceCredentials? Device = null,
    int? AttemptsLeft = null,
    string? Technical = null,
    string? Message = null);
