using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// İstemcinin aktivasyon isteği. Aktivasyon anında kullanıcı lisans anahtarını girer;
/// istemci donanım parmak izini ve cihazın üretilen public anahtarını gönderir.
/// </summary>
public sealed record ActivationRequest
{
    /// <summary>Kullanıcının girdiği lisans anahtarı.</summary>
    [JsonPropertyName("license_key")]
    public required string LicenseKey { get; init; } = string.Empty;

    /// <summary>Donanım parmak izi bileşenleri.</summary>
    [JsonPropertyName("fingerprint")]
    public Dictionary<string, string> Fingerprint { get; init; } = new();

    /// <summary>İstemcinin ürettiği cihaz public anahtarı.</summary>
    [JsonPropertyName("device_public_key")]
    public required string DevicePublicKey { get; init; } = string.Empty;

    /// <summary>Cihaz özel anahtarının istemci üzerinde nasıl korunduğu.</summary>
    [JsonPropertyName("device_key_protection")]
    public required string DeviceKeyProtection { get; init; }

    /// <summary>Makine adı (bilgi amaçlı).</summary>
    [JsonPropertyName("machine_name")]
    public string? MachineName { get; init; }

    /// <summary>İşletim sistemi sürümü (bilgi amaçlı).</summary>
    [JsonPropertyName("os_version")]
    public string? OsVersion { get; init; }

    /// <summary>İstemci uygulama sürümü (ör. 1.0.0).</summary>
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    /// <summary>Release kanalı.</summary>
    [JsonPropertyName("app_channel")]
    public ReleaseChannel AppChannel { get; init; } = ReleaseChannel.Stable;

    /// <summary>
    /// Donanım rolü — <see cref="HardwareRole"/> sabitleriyle doldurulur.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; init; } = HardwareRole.Kasa;

    /// <summary>İstemcinin sanal makinede çalıştığını düşünüp düşünmediği.</summary>
    [JsonPropertyName("is_virtual_machine")]
    public bool IsVirtualMachine { get; init; }

    /// <summary>İstemcinin yerel sanal makine gözlemi.</summary>
    [JsonPropertyName("vm_hint")]
    public string? VmHint { get; init; }

    /// <summary>Hangi POS uygulaması.</summary>
    [JsonPropertyName("product")]
    public required string Product { get; init; }
}
