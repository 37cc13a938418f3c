using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

public enum DeviceKind
{
    CustomerDisplay = 1,

    ScaleReader = 2,
}

public enum DeviceIntegrityVerdict
{
    Verified = 1,

    Unverified = 2,

    TamperingDetected = 3,

    /// <summary>Developer signature; not checked against the release certificate.</summary>
    UnsignedDevelopmentBuild = Unverified,

    /// <summary>The signature did not match; the release package may have been changed.</summary>
    Tampered = TamperingDetected,
}

/// <summary>
/// Carries no device secret, so it can be returned to clients as is.
/// </summary>
public sealed record DeviceDto(
    Guid Id,
    string Name,
    DeviceKind Kind,
    DateTimeOffset RegisteredAt,
    DateTimeOffset? LastSeenAt,
    bool IsActive,
    bool IsLocked);

/// <summary>
/// Kind and registration time are absent, so an edit can change only the name and the active flag.
/// </summary>
public sealed record UpdateDeviceRequest
{
    [Required, StringLength(80, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// A client that omits IsActive sends true, so leaving the field out reactivates a deactivated
    /// device.
    /// </summary>
    public bool IsActive { get; init; } = true;
}

public sealed record DeviceSessionRequest
{
    /// <summary>
    /// A plain Guid is never null, so Required would not catch an omitted id; an omitted id binds
    /// to Guid.Empty.
    /// </summary>
    [NotEmptyGuid]
    public Guid DeviceId { get; init; }

    [Required, StringLength(100)]
    public string DeviceSecret { get; init; } = string.Empty;
}

/// <summary>
/// One integrity verdict about a device's own program, reported by that device.
/// </summary>
public sealed record DeviceIntegrityReportRequest
{
    [NotEmptyGuid]
    public Guid DeviceId { get; init; }

    [Required, StringLength(100)]
    public string DeviceSecret { get; init; } = string.Empty;

    /// <summary>
    /// A value cast from an undefined number, including zero, fails EnumDataType; omitting the
    /// field yields Verified.
    /// </summary>
    [EnumDataType(typeof(DeviceIntegrityVerdict))]
    public DeviceIntegrityVerdict Verdict { get; init; } = DeviceIntegrityVerdict.Verified;

    public bool IntegrityFailed { get; init; }

    public bool AuthenticodeInvalid { get; init; }

    public bool DebuggerAttached { get; init; }

    public bool DebugBuild { get; init; }

    /// <summary>The device's own app version; null when the client omits it.</summary>
    [StringLength(64)]
    public string? AppVersion { get; init; }

    /// <summary>Plain sentences about what was seen, at most 20.</summary>
    [CountRange(0, 20)]
    public List<string>? Details { get; init; }
}
