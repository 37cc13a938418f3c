using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Domain codes of the licence operations. They are Core's licence codes, which the desktop
/// branches on (<c>license_locked</c>, <c>license_module_disabled</c>, <c>trial_offline</c>, ...).
/// </summary>
public static class LicenseErrors
{
    public const string OperationBlocked = ErrorCodes.LicenseLocked;
    public const string Restricted = ErrorCodes.LicenseRestricted;
    public const string ExpiredGrace = ErrorCodes.LicenseSubscriptionExpired;
    public const string Forbidden = ErrorCodes.LicenseModuleDisabled;
    public const string LocalOriginOnly = ErrorCodes.LicenseRestricted;
    public const string LicenseReject = ErrorCodes.LicenseOperationFailed;
    public const string CloudUnreachable = ErrorCodes.TrialOffline;
    public const string InvalidInput = ErrorCodes.TrialStartFailed;
    public const string NotAvailable = ErrorCodes.TrialUnavailable;
}

/// <summary>Licensing message keys the server compares licence texts with.</summary>
public static class LicenseMessages
{
    /// <summary>The key of the text a licence call carries when the cloud could not be reached.</summary>
    public const string CloudUnreachable = Galvotec.Pos.Licensing.MessageKeys.ErrNetwork;
}
