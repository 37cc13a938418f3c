using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Licensing.Client;

#pragma warning disable CA1056 // URL sunucu yanıtından metin olarak iletilir

/// <summary>Deneme başlatmanın sonucu. <see cref="Success"/>=false iken
/// hata kodu <see cref="ErrorCode"/> içinde taşınır (<see cref="ErrorCodes"/>).</summary>
/// <param name="LicenseKey">Başarıda alınan lisans anahtarı.</param>
/// <param name="PurchaseUrl">Sunucunun döndürdüğü satın alma adresi; yoksa null.</param>
public sealed record TrialStartResult(
    bool Success,
    LicenseStatus Status,
    string? ErrorCode,
    string? ErrorMessage,
    string? LicenseKey = null,
    string? PurchaseUrl = null)
{
    /// <summary>Başarısızlığın ağ hatası olup olmadığı:
    /// <see cref="ErrorCodes.Network"/>.</summary>
    public bool IsNetworkError => ErrorCode == ErrorCodes.Network;
}
