using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>The dealer renewal the clients show, read from the cloud's commercial record.</summary>
public static class LicenseRenewal
{
    /// <summary>
    /// Null until the cloud has sent a commercial record. The cloud's own renewal state wins;
    /// without one a trial reads as demo and a renewal date already passed as expired.
    /// </summary>
    public static LicenseRenewalDto? For(LicenseStatus status, StatusResponse? commercial, DateTime nowUtc)
    {
        if (commercial is null)
            return null;
        var renewsAt = commercial.RenewalUntil ?? commercial.ExpiresAt;
        var state = commercial.LicenseState
            ?? (status.IsTrial ? LicenseRenewalDto.StatusDemo
                : renewsAt is { } at && at <= nowUtc ? LicenseRenewalDto.StatusRenewalExpired
                : LicenseRenewalDto.StatusActive);
        return new LicenseRenewalDto(
            state, renewsAt,
            commercial.Locked ? LicenseRenewalDto.LockSalesLocked : LicenseRenewalDto.LockNone,
            commercial.DealerName, commercial.DealerPhone);
    }
}
