/*
 * License states with Valid at 0 and ValidWithWarnings at 1. All other states run from 10 to 23,
 * and unlike most enums here, no JSON string converter is attached.
 */
namespace Galvotec.Pos.Licensing;

public enum LicenseState
{
    Valid = 0,
    ValidWithWarnings = 1,
    NotActivated = 10,          // no license yet
    Invalid = 11,
    HardwareMismatch = 12,
    Expired = 13,
    LeaseExpired = 14,
    ClockTampered = 15,
    Suspended = 16,             // license.status = suspended
    Revoked = 17,               // license.status = revoked
    UpdateNotEntitled = 18,
    ChannelNotAllowed = 19,
    UsbKeyMissing = 20,
    Rollback = 21,
    TrialExpired = 22,
    SubscriptionGrace = 23,
}
