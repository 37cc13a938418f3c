using Galvotec.Pos.Fiscal.EInvoice;
using System.Runtime.CompilerServices;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Outcome of an İptal/İade flow.
/// </summary>
public sealed record FiscalCancelResult
{
    /// <summary>
    /// Success alone does not mean the refund ran; ReturnRequired and Verified carry whether the
    /// return fiş was actually executed.
    /// </summary>
    public bool Success { get; init; }
    public FiscalErrorCode ErrorCode { get; init; }
    /// <summary>
    /// Human-readable detail to go with ErrorCode; nothing here ties it to Success being false.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The automatic refund path is not available on this device/state; the
    /// operator should follow the return fiş flow instead.
    /// </summary>
    public bool ReturnRequired { get; init; }

    /// <summary>
    /// The signed document's read-back, including reversal markers, when
    /// the return fiş has actually run.
    /// </summary>
    public FiscalSaleInfo? Verified { get; init; }

    /// <summary>
    /// The return fiş's reversal rows when it ran. Empty otherwise.
    /// </summary>
    public IReadOnlyList<FiscalSalePayment> Reversals { get; init; } = [];

    /// <summary>
    /// Non-fatal note for the operator.
    /// </summary>
    public string? Warning { get; init; }

    /// <summary>
    /// Stamped by the producer of the result; the record sets no default, so an unset value is
    /// DateTimeOffset's default.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }
}
