using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

/// <summary>
/// Cihaz anahtarı ile kimliklendirilen PIN geri alma sorgusu.
/// </summary>
public record PinRecoveryDeviceRequest
{
    /// <summary>
    /// NotEmptyGuid rejects a default Guid, which Required alone would let through because Guid is
    /// never null.
    /// </summary>
    [NotEmptyGuid]
    public Guid DeviceId { get; init; }

    /// <summary>
    /// Every derived request inherits this device key check, so all recovery calls carry both
    /// DeviceId and DeviceSecret.
    /// </summary>
    [Required, StringLength(100)]
    public string DeviceSecret { get; init; } = string.Empty;
}

/// <summary>
/// Cihaz PIN'ine erişim kalmadığında gösterilen farklı geri alma yolları.
/// </summary>
public sealed record PinRecoveryOptionsDto(
    bool CloudAvailable,
    bool RecoveryCodeAvailable,
    string? SupportContact,
    string? Notice);

/// <summary>
/// Bulut PIN geri alma girişimi başlatıldıktan sonra kullanıcıya gösterilen kısa bilgi.
/// Gerçek telefon/e-posta adresi GÖSTERİLMEZ; yalnızca maskelenmiş bilgi döner.
/// </summary>
public sealed record CloudPinRecoveryStartedDto(
    Guid RequestId,
    string? PhoneHint,
    string? EmailHint,
    bool CodeSent,
    int CodeLength,
    DateTimeOffset ExpiresAt,
    string? SupportCode,
    string? SupportContact);

/// <summary>
/// Bulut PIN geri alma girişimini doğrulamak için cihaz kimliği ile gönderilen istek.
/// </summary>
public sealed record VerifyCloudPinRecoveryRequest : PinRecoveryDeviceRequest
{
    [NotEmptyGuid]
    public Guid RequestId { get; init; }

    /// <summary>
    /// SMS/e-posta ile gönderilen sayısal kod.
    /// </summary>
    [Required, RegularExpression(@"^[0-9 ]{4,12}$", ErrorMessage = "Kod rakamlardan oluşmalıdır.")]
    public string Code { get; init; } = string.Empty;
}

/// <summary>
/// Yalnızca istek durumunu okumak için kullanılan cihaz kimliği.
/// </summary>
public sealed record CloudPinRecoveryStatusRequest : PinRecoveryDeviceRequest
{
    [NotEmptyGuid]
    public Guid RequestId { get; init; }
}

/// <summary>
/// Son çare yedek kodu ile cihaz girişi yapan istek.
/// </summary>
public sealed record RecoveryCodeLoginRequest : PinRecoveryDeviceRequest
{
    /// <summary>
    /// Backup codes must be 20 to 40 characters, a longer range than the 4 to 12 allowed for cloud
    /// codes.
    /// </summary>
    [Required, StringLength(40, MinimumLength = 20)]
    public string Code { get; init; } = string.Empty;
}
