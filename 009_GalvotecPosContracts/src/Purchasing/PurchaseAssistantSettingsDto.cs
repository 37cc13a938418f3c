/*
 * Immutable records that carry the purchase assistant's default lead time and coverage, its
 * service level and safety factor, and a lead-time list for each supplier.
 */
namespace Galvotec.Pos.Contracts.Purchasing;

public sealed record SupplierLeadTimeDto(
 Guid SupplierId,
 string SupplierName,
 int LeadTimeDays);

public sealed record PurchaseAssistantSettingsDto(
    int DefaultLeadTimeDays,
    int DefaultCoverageDays,
    decimal ServiceLevelPercent,
    bool IncludeWasteInDemand,
    decimal SafetyZ,
    IReadOnlyList<SupplierLeadTimeDto> SupplierLeadTimes);
