namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Cloud-side daily counter top-up summary (raw row, no envelope).
/// Wire shape (camelCase): { "date", "count", "cash", "card", "voidCount",
/// "voidedCash", "voidedCard", "netCash", "netCard" }.
/// </summary>
public sealed record CloudCounterTopUpDaySummary(
    DateOnly Date,
    int Count,
    decimal Cash,
    decimal Card,
    int VoidCount,
    decimal VoidedCash,
    decimal VoidedCard,
    decimal NetCash,
    decimal NetCard
);

/// <summary>
/// Cloud-side counter top-up (raw single row, no envelope).
/// Wire shape (camelCase): { "id", "status", "amount", "currency", "method",
/// "receiptNo", "memberDisplayName", "bonusGranted", "pointsEarned",
/// "cashBalance", "totalBalance", "managerApproved", "createdAt", "voidedAt",
/// "voidReason" }.
/// </summary>
public sealed record CloudCounterTopUp(
    Guid Id,
    string Status,
    decimal Amount,
    string Currency,
    string Method,
    string ReceiptNo,
    string MemberDisplayName,
    decimal BonusGranted,
    decimal PointsEarned,
    decimal CashBalance,
    decimal TotalBalance,
    bool ManagerApproved,
    DateTime CreatedAt,
    DateTime? VoidedAt,
    string? VoidReason
);

/// <summary>
/// Capability-specific cloud loyalty result envelope. IsNetworkError is a
/// separate flag set when the cloud service could not be reached.
/// </summary>
public sealed record LoyaltyCallResult<T>(bool Success, T? Value, int StatusCode, string? ErrorCode, string? Detail, decimal? Available, bool IsNetworkError)
{
    /// <summary>
    /// Success shortcut: status 200 with no error code, detail or available amount, and the network
    /// flag cleared, so callers can branch on Success alone.
    /// </summary>
    public static LoyaltyCallResult<T> Ok(T value) =>
        new(true, value, 200, null, null, null, false);

    /// <summary>
    /// Status 0 marks that no HTTP response arrived at all, keeping it apart from any real cloud
    /// status code. Value is left at its default, so callers must check Success or IsNetworkError
    /// before reading it.
    /// </summary>
    public static LoyaltyCallResult<T> Network(string detail) =>
        new(false, default, 0, "loyalty_proxy_unavailable", detail, null, true);

    /// <summary>Other venues holding this member's balance.</summary>
    public string? OtherLocations { get; init; }
}
