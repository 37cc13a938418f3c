/*
 * Pairs the updated order and payment with optional fiscal error details, fiscal job, deposit
 * applied and cash to return.
 */
using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Contracts.Orders;

public sealed record PaymentResponse(OrderDto Order, PaymentDto Payment, string? FiscalErrorCode = null, string? FiscalErrorMessage = null, FiscalJobDto? FiscalJob = null, decimal DepositApplied = 0, decimal CashToReturn = 0);
