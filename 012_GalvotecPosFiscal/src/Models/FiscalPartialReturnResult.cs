namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Outcome of a partial return.
/// </summary>
public sealed record FiscalPartialReturnResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Reason for failure; read it and ErrorMessage only when Success is false.
    /// </summary>
    public FiscalErrorCode ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>Identifier for the new return.</summary>
    public string? DocumentNo { get; init; }

    /// <summary>
    /// Display number of the new return sale, if the device resolved one.
    /// </summary>
    public string? DeviceSaleNumber { get; init; }

    /// <summary>Re-read of the return sale from the device.</summary>
    public FiscalSaleInfo? Verified { get; init; }

    /// <summary>
    /// Amount the return refunded.
    /// </summary>
    public decimal Amount { get; init; }

    /// <summary>
    /// <c>true</c> when the partial return refunds at least one non-cash payment instead of cash only.
    /// </summary>
    public bool HasCardRefund { get; init; }

    /// <summary>
    /// When this result was produced.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }
}
