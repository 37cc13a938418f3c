namespace Galvotec.Pos.Contracts.Insights;

/// <summary>Sales channel as the owner app groups it; the platforms stay anonymous.</summary>
public enum InsightsChannel
{
    DineIn = 1,
    Takeaway = 2,
    Delivery = 3,
    PlatformA = 4,
    PlatformB = 5,
    PlatformC = 6,
    PlatformD = 7,
    Other = 9
}

/// <summary>
/// Ok is 0, which is why the records that carry this status set NotConfigured explicitly.
/// </summary>
public enum InsightsHealthStatus
{
    Ok = 0,
    Warning = 1,
    Error = 2,
    NotConfigured = 3,
    Disabled = 4
}
