using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Preview koszyka dla terminala: jakie promocje by się zastosowały i za ile.
/// </summary>
public sealed record PromotionPreviewDto(
    decimal Subtotal,
    decimal TotalDiscount,
    decimal Total,
    IReadOnlyList<PreviewLineDto> Lines,
    IReadOnlyList<AppliedPromotionDto> Applied,
    IReadOnlyList<PromotionHintDto> Hints,
    IReadOnlyList<GiftSuggestionDto> GiftSuggestions,
    string ReceiptPreview);
