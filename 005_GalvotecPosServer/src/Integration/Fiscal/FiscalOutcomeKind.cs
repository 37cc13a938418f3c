/*
 * Result categories of a fiscal device operation, each with a fixed numeric value.
 */
namespace Galvotec.Pos.Server.Integration.Fiscal;

public enum FiscalOutcomeKind
{
    Success = 0,
    Failed = 1,
    CardDeclined = 2,
    Busy = 3,
    RecoveryRequired = 4,
    NotConfigured = 5,
    OpenReceiptOnDevice = 6
}
