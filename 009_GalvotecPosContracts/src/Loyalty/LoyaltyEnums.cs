namespace Galvotec.Pos.Contracts.Loyalty;

// The counter top-up enums carry the numbers of their core twins.

/// <summary>Cash is 1, so an omitted method is never the zero value.</summary>
public enum CounterTopUpMethod
{
    Cash = 1,
    Card = 2
}

/// <summary>Requested until the cloud answers; Completed and Voided are final.</summary>
public enum CounterTopUpStatus
{
    Requested = 1,
    Completed = 2,
    Failed = 3,
    Voided = 4
}

public enum LoyaltyTransactionKind
{
    Earn = 1,
    Redeem = 2,
    Charge = 3
}

/// <summary>Unknown (0) is a charge whose outcome the cloud has not reported.</summary>
public enum LoyaltyTransactionStatus
{
    Unknown = 0,
    Pending = 1,
    Paid = 2,
    Rejected = 3,
    Failed = 4,
    TimedOut = 5,
    Voided = 6
}
