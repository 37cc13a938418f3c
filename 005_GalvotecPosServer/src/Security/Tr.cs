using Galvotec.Pos.Core.Common;


namespace Galvotec.Pos.Server.Validation;

/// <summary>
/// Codes and texts of the PIN recovery flow. Members passed to a DomainException are Core's domain
/// codes; the Audit members are the operation and method names written to the audit trail.
/// </summary>
public static class Tr
{
    public static class Auth
    {
        public const string PinRecoveryCloudUnavailable = ErrorCodes.RecoveryUnavailable;
        public const string PinRecoveryCloudRateLimited = ErrorCodes.RateLimited;
        public const string PinRecoveryCloudCodeInvalid = ErrorCodes.RecoveryCodeInvalid;
        public const string PinRecoveryTicketInvalid = ErrorCodes.RecoveryTicketInvalid;
        public const string PinRecoveryUserNotAuthorized = ErrorCodes.RecoveryTargetInvalid;
        public const string PinRecoveryDeviceRejected = ErrorCodes.DeviceInvalid;
        public const string PinRecoveryStatusApproved = Galvotec.Pos.Licensing.Protocol.PinRecoveryStates.Approved;
        public const string PinRecoveryCloudStatusUnavailable = "PIN recovery cloud availability could not be read ({Type}).";
        public const string RecoverySupportPhone = "GALVOTEC destek hattı";
        /// <summary>Support reference shown when neither the cloud nor a recovery code is set up.</summary>
        public const string RecoverySupportCodeMissing = "KURTARMA-YOK";
    }

    public static class Audit
    {
        public const string PinRecoveryStart = "pin-recovery.start";
        public const string PinRecoveryCloudVerify = "pin-recovery.cloud-verify";
        public const string PinRecoveryCloudStatus = "pin-recovery.cloud-status";
        public const string PinRecoveryAttempt = "pin-recovery.attempt";
        public const string PinRecoveryComplete = "pin-recovery.complete";
        public const string PinRecoveryMethodCloud = "cloud";
        public const string PinRecoveryMethodCloudApproval = "cloud-approval";
        public const string PinRecoveryMethodAdminCode = "admin-code";
        public const string AdminRecoveryCodeReplaced = "Kurtarma kodu kullanıldı; yenisi üretildi.";
        public const string DeviceRejected = "Cihaz kimliği ya da sırrı doğrulanamadı.";
    }

    public static class Login
    {
        public const string Locked = ErrorCodes.UserLocked;
        public const string ThrottleIpPrefix = "pin-recovery:";
    }

    public static class Users
    {
        public const string PinTooRepetitive = ErrorCodes.PinInvalidFormat;
    }
}
