using System;

namespace Galvotec.Pos.Delivery.Security;

/// <summary>Relay token isteği gövdesi.</summary>
public sealed class RelayTokenRequest
{
    /// <summary>Cihaz kimliği.</summary>
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>Tek kullanımlık nonce.</summary>
    public string Nonce { get; set; } = string.Empty;
    /// <summary>Unix zaman (saniye).</summary>
    public long Timestamp { get; set; }
    /// <summary>İstek imzası.</summary>
    public string Signature { get; set; } = string.Empty;
}

/// <summary>Başarılı token yanıtı.</summary>
public sealed class RelayTokenResponse
{
    /// <summary>Relay erişim token'ı (Authorization: Bearer için).</summary>
    public string AccessToken { get; set; } = string.Empty;
    /// <summary>Token son kullanım zamanı.</summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>Tenant kimliği.</summary>
    public string TenantId { get; set; } = string.Empty;
    /// <summary>Şube kimliği.</summary>
    public string BranchId { get; set; } = string.Empty;
}
