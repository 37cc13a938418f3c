using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Launch payload for the fiscal cancellation dialog.
/// </summary>
public sealed record FiscalCancelLaunch(
    Guid OrderId,
    int OrderNo,
    string TableName,
    FiscalCancelCheckDto Check,
    Guid? PaymentId = null);

/// <summary>
/// One row of the pre-check ledger.
/// </summary>
public sealed record FiscalCancelLine(string? Text, string? Amount, string? Detail = null);
