using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Fiskal satıştan sonra seçilen satırlar ve miktarlar için iade isteği.
/// </summary>
public sealed record OrderFiscalReturnRequest
{
    /// <summary>
    /// As with cancellation, an omitted reason fails validation.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 3)]
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// The default is an empty list, so MinLength(1) rejects a request that omits Lines or sends
    /// none.
    /// </summary>
    [Required]
    [MinLength(1)]
    public IReadOnlyList<LineSelectionDto> Lines { get; init; } = Array.Empty<LineSelectionDto>();

    [StringLength(1000)]
    public string? ReceiptProof { get; init; }

    public bool WithoutReceipt { get; init; }
}
