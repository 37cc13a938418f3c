namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// The license state as the licensing library reports it, with its numbers: values from 10 up are
/// non-valid states, kept apart from 0 and 1.
/// </summary>
public enum LicenseStateCode
{
    Valid = 0,
    ValidWithWarnings = 1,
    NotActivated = 10,
    Invalid = 11,
    HardwareMismatch = 12,
    Expired = 13,
    LeaseExpired = 14,
    ClockTampered = 15,
    Suspended = 16,
    Revoked = 17,
    UpdateNotEntitled = 18,
    ChannelNotAllowed = 19,
    UsbKeyMissing = 20,
    Rollback = 21,
    TrialExpired = 22,
    SubscriptionGrace = 23,

    // States the till holds on its own: before any status (None, Initializing, Unknown), after a
    // refusal of the server (Blocked, SalesBlocked) and around a dealer renewal (Paid, AwaitingRenewal).
    None = 30,
    Initializing = 31,
    Unknown = 32,
    Blocked = 33,
    SalesBlocked = 34,
    Paid = 35,
    AwaitingRenewal = 36
}

/// <summary>
/// A licensed module, numbered as the licensing library numbers it; new modules take fresh values.
/// </summary>
public enum LicensedModule
{
    Tables = 1,
    Delivery = 2,
    Loyalty = 3,
    Inventory = 4,
    KitchenDisplay = 5,
    WaiterTerminal = 6,
    AdvancedReports = 7,
    MultiLocation = 8,
    FiscalDevice = 9,
    CloudBackup = 10,
    OwnerApp = 11,
    Promotions = 12,
    QrMenu = 13
}

public enum StoreQuoteKind
{
    ModuleActivation = 1,
    LicenseUpgrade = 2
}

public enum TrialBusinessType
{
    Restaurant = 1,
    Cafe = 2,
    Bar = 3,
    Patisserie = 4,
    FastFood = 5,
    Other = 9
}
