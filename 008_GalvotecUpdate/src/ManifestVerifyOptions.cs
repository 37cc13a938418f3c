/*
 * Holds the settings a manifest check reads: the expected component and channel, the current and
 * highest-seen versions for newer-only and anti-rollback checks, and expiry checking against Now,
 * which is set when each instance is constructed.
 */
using System;
using System.Text.Json;

namespace Galvotec.Update;

public sealed class ManifestVerifyOptions
{
    public string? Component { get; init; }
    public string? DeviceChannel { get; init; }
    public string? CurrentVersion { get; init; }

    /// <summary>Yüklenen sürüm mevcuttan (CurrentVersion) YENİ olmalı.</summary>
    public bool RequireNewer { get; init; }

    /// <summary>Anti-rollback: bilinen en yüksek sürüm.</summary>
    public string? LastSeenVersion { get; init; }

    public bool CheckExpiry { get; init; } = true;
    public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;
}
