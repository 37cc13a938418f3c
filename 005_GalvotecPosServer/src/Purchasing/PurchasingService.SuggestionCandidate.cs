/*
 * Pairs a purchase suggestion line with optional default and last warehouse ids, visible only
 * inside PurchasingService.
 */
using Galvotec.Pos.Contracts.Purchasing;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    private sealed record SuggestionCandidate(PurchaseSuggestionLineDto Line, Guid? DefaultWarehouseId, Guid? LastWarehouseId);
}
