namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Outcome of fiscal operation. Either success or an error code + message.
/// Always carries Timestamp of the device clock — important for cert sales log audit.
/// </summary>
public sealed record FiscalResult
{
    public bool Success { get; init; }
    /// <summary>
    /// None is the default, so a failed result built without Fail still reports no error code.
    /// </summary>
    public FiscalErrorCode ErrorCode { get; init; } = FiscalErrorCode.None;
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Nullable because operations that print no receipt or close no day leave these unset.
    /// </summary>
    public int? ReceiptNo { get; init; }
    public int? ZNo { get; init; }
    public string? EkuNo { get; init; }
    public string? DocumentNo { get; init; }
    public string? SaleKey { get; init; } // vendor-specific receipt key for void/correction
    public string? DeviceSaleNumber { get; init; } // e.g. Beko "34-EKUTIP17-9801"

    public DateTimeOffset Timestamp { get; init; }

    // Snapshot of the totals as the device reported them (optional; populated by GetAmounts/Z)
    public FiscalTotals? Totals { get; init; }

    // Card payment authorization for the last Genel/Parçalı(Slip) payment.
    // Null when the sale had no card payment or the vendor didn't return one.
    public CardAuthorization? Card { get; init; }

    /// <summary>One entry per card-using sale payment. Empty for cash-only sales.</summary>
    public IReadOnlyList<CardPaymentResult> CardPayments { get; init; } = Array.Empty<CardPaymentResult>();

    // Populated on Z-report
    public FiscalReport? Report { get; init; }

    // Free-text informational notes (e.g. clock slightly off)
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Only success and timestamp are set; numbers, totals and card data stay null or empty until
    /// the caller adds them with a with-expression.
    /// </summary>
    public static FiscalResult Ok(DateTimeOffset ts) => new() { Success = true, Timestamp = ts };

    /// <summary>
    /// ErrorCode stays None unless the caller passes one, so callers should check Success, not
    /// ErrorCode, to detect failure.
    /// </summary>
    public static FiscalResult Fail(FiscalErrorCode code, string message, DateTimeOffset ts) => new()
    {
        Success = false,
        ErrorCode = code,
        ErrorMessage = message,
        Timestamp = ts
    };
}

public sealed record FiscalReport
{
    public bool IsZReport { get; init; }
    public int ZNo { get; init; }
    public int ReceiptCount { get; init; }
    public int VoidCount { get; init; }
    public decimal VoidTotal { get; init; }
    /// <summary>
    /// Required, so a report can never be created without a totals snapshot.
    /// </summary>
    public required FiscalTotals Totals { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}
