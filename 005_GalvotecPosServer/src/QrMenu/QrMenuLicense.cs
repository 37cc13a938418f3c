/*
 * Decides whether the QR menu can be used. The license must include the QR menu module, and if it
 * is a basic pilot, any expiry time must still be in the future (UTC).
 */
using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>QR menü lisans durumu.</summary>
public sealed class QrMenuLicense(ServerLicense license)
{
    public bool Enabled => license.Has(Licensing.LicenseModule.QrMenu)
        && (!IsBasicPilot || BasicActive);

    /// <summary>Basic pilot paketi, süresi dolmadıkça etkin.</summary>
    public bool Basic => IsBasicPilot && BasicActive;

    private bool IsBasicPilot =>
        license.Limits is { QrMenuBasic: true };

    private bool BasicActive =>
        license.Limits is not { QrMenuBasicUntil: { } until }
        || DateTime.UtcNow < until;
}
