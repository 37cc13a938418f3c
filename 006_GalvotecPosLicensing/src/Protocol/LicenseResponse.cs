using System;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Sunucunun lisans yanıtı. <see cref="License"/> imzalı lisans belgesini taşır.
/// </summary>
public sealed record LicenseResponse
{
    /// <summary>Sunucunun ürettiği imzalı lisans belgesi.</summary>
    [JsonPropertyName("license")]
    public string License { get; init; } = string.Empty;

    /// <summary>Sunucu zamanı.</summary>
    [JsonPropertyName("server_time")]
    public DateTime ServerTime { get; init; }

    /// <summary>İnsan tarafından okunabilir mesaj.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
