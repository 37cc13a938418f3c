namespace Galvotec.Pos.Contracts.Settings;

/// <summary>
/// Calisma alani guvenlik ayarlari.
/// </summary>
/// <param name="QuickPinLogin">PIN giris ekraninda hizli giris gosterilsin mi.</param>
public sealed record SecuritySettingsDto(bool QuickPinLogin);

/// <summary>
/// Update body for workspace security options; an omitted QuickPinLogin binds as false.
/// </summary>
public sealed record UpdateSecuritySettingsRequest
{
    public bool QuickPinLogin { get; init; }
}
