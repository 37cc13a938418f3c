/*
 * Bundles an order's status and balance with its fiscal receipt number, recovery flag and note,
 * and optional job.
 */
namespace Galvotec.Pos.Contracts.Fiscal;

public sealed record OrderFiscalStatusDto(
    Guid OrderId,
    int OrderNo,
    OrderStatus Status,
    decimal Balance,
    bool FiscalRecoveryRequired,
    string? FiscalRecoveryNote,
    string? FiscalReceiptNo,
    bool InProgress,
    FiscalJobDto? Job);
