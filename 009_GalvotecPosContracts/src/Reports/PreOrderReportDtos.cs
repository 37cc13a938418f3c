namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// Konfirmacioni ekran — pred-narudžbine koje još treba preneti na sto.
/// </summary>
public sealed record UntransferredPreOrderDto(
    Guid ReservationId,
    string CustomerName,
    string TableName,
    DateTimeOffset ReservedFor,
    DateTimeOffset? ArrivedAt,
    int LineCount,
    decimal EstimatedTotal,
    decimal DepositRemaining);

/// <summary>
/// Dnevnik — kontrola šanka: pred-narudžbine koje su razrešene bez prenosa na sto.
/// <see cref="Reason"/> je DB tekst (nije slobodan unos), <see cref="ApprovedBy"/> je ime
/// operatera koji je potvrdio relevantni nepovratni korak.
/// </summary>
public sealed record DismissedPreOrderDto(
    Guid ReservationId,
    string CustomerName,
    string TableName,
    DateTimeOffset ReservedFor,
    decimal EstimatedTotal,
    string Reason,
    string ApprovedBy,
    DateTimeOffset DismissedAt,
    bool WasSentToKitchen);
