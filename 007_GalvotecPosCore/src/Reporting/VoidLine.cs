/*
 * Describes one voided order line for reporting; the approver and the void time may be absent.
 */
namespace Galvotec.Pos.Core.Reporting;

public sealed record VoidLine(
    int OrderNo,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    string Reason,
    string VoidedBy,
    Guid? ApprovedByUserId,
    DateTimeOffset? VoidedAt,
    bool WasSentToKitchen);
