using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

/// <summary>Desktop calls this once per installation with the manager PIN. The response carries the device secret (stored in DPAPI).</summary>
public sealed record RegisterDeviceRequest
{
    /// <summary>
    /// Names must be 1 to 80 characters; Required alone would still accept a whitespace-only name.
    /// </summary>
    [Required, StringLength(80, MinimumLength = 1)]
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// EnumDataType rejects numeric values that bind to DeviceKind but match no defined member.
    /// </summary>
    [EnumDataType(typeof(Contracts.DeviceKind))]
    public Contracts.DeviceKind Kind { get; init; } = Contracts.DeviceKind.Desktop;

    /// <summary>Manager PIN — the authorisation for creating device credentials.</summary>
    [Required, Pin]
    public string ManagerPin { get; init; } = string.Empty;
}

public sealed record RegisterDeviceResponse(Guid DeviceId, string DeviceSecret, string DeviceName);

/// <summary>The actual daily action: a PIN at the till. Device identity (deviceId + secret, DPAPI) is still sent along for device accountability.</summary>
public sealed record PinLoginRequest
{
    /// <summary>
    /// NotEmptyGuid rejects Guid.Empty, which a missing DeviceId would otherwise bind to silently
    /// since the property is not nullable.
    /// </summary>
    [NotEmptyGuid]
    public Guid DeviceId { get; init; }

    /// <summary>
    /// The 100-character cap bounds the secret before it reaches any credential check.
    /// </summary>
    [Required, StringLength(100)]
    public string DeviceSecret { get; init; } = string.Empty;

    [Required, Pin]
    public string Pin { get; init; } = string.Empty;

    /// <summary>Optional explicit user for zero-shared-credential. If null, PIN resolves the user globally.</summary>
    [NotEmptyGuid]
    public Guid? UserId { get; init; }

    /// <summary>Defaults to <see cref="LoginPurpose.Work"/>. Use Payment when launching the payment shell.</summary>
    public LoginPurpose Purpose { get; init; } = LoginPurpose.Work;
}

/// <summary>
/// MustChangePin travels with the token, so the caller decides whether to force a PIN change before
/// normal use.
/// </summary>
public sealed record LoginResponse(string AccessToken, DateTimeOffset ExpiresAt, CurrentUserDto User, bool MustChangePin);
