namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>Fiskal sonrası iade kaydı.</summary>
public sealed record FiscalReturnDto(
    Guid Id,
    Guid OrderId,
    int OrderNo,
    DateOnly BusinessDate,
    string TableName,
    string SaleKey,
    string ReturnKey,
    string DocumentNo,
    decimal Amount,
    decimal CashAmount,
    decimal CardAmount,
    decimal MealCardAmount,
    IReadOnlyList<FiscalReturnLineDto> Lines,
    string Reason,
    string RequestedBy,
    string ApprovedBy,
    bool ReceiptProofMatched,
    bool WithoutReceipt,
    bool CashOutPending,
    DateTimeOffset At);

/// <summary>Fiskal iade kaydındaki satır.</summary>
public sealed record FiscalReturnLineDto(
    Guid LineId,
    string Name,
    decimal Quantity,
    decimal Amount);
