using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// İstemcinin lisans belgesi isteği; cihaz özel anahtarıyla imzalanır.
/// </summary>
public sealed record DeviceRequest
{
    /// <summary>Lisans kimliği.</summary>
    [JsonPropertyName("license_id")]
    public Guid LicenseId { get; init; }

    /// <summary>Cihaz kimliği.</summary>
    [JsonPropertyName("device_id")]
    public Guid DeviceId { get; init; }

    /// <summary>İstek zaman damgası.</summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }

    /// <summary>Rastgele nonce.</summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; init; } = string.Empty;

    /// <summary>Mevcut donanım parmak izi bileşenleri.</summary>
    [JsonPropertyName("fingerprint")]
    public Dictionary<string, string> Fingerprint { get; init; } = new();

    /// <summary>İstemci uygulama sürümü.</summary>
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    /// <summary>İstemci eylem bayrakları.</summary>
    [JsonPropertyName("flags")]
    public ClientFlags Flags { get; init; } = new();

    /// <summary>Gövdenin cihaz özel anahtarıyla imzası.</summary>
    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}

/// <summary>İstemci tarafından yerelde gözlenen çalışma-zamanı bayrakları.</summary>
public sealed record ClientFlags
{
    /// <summary>İstemcinin sürecine debugger bağlıydı.</summary>
    [JsonPropertyName("debugger_attached")]
    public bool DebuggerAttached { get; init; }

    /// <summary>Bütünlük denetimi başarısız oldu.</summary>
    [JsonPropertyName("integrity_failed")]
    public bool IntegrityFailed { get; init; }

    /// <summary>Sistem saatiyle oynandığı tespit edildi.</summary>
    [JsonPropertyName("clock_tampered")]
    public bool ClockTampered { get; init; }

    /// <summary>Çalışma ortamı sanal makine olarak algılandı.</summary>
    [JsonPropertyName("is_virtual_machine")]
    public bool IsVirtualMachine { get; init; }
}
