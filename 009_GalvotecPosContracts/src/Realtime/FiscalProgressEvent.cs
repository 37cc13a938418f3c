/*
 * Immutable positional record with value equality that reports one fiscal job's kind, status and
 * phase for an order, its elapsed against expected seconds, and optional error, receipt and
 * requesting-device details.
 */
using System;
using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Contracts.Realtime;

public sealed record FiscalProgressEvent(
    Guid JobId,
    Guid OrderId,
    int OrderNo,
    string TableName,
    FiscalJobKind Kind,
    FiscalJobStatus Status,
    string Phase,
    int CardPaymentCount,
    int ElapsedSeconds,
    int ExpectedMaxSeconds,
    string? ErrorCode,
    string? ErrorMessage,
    string? ReceiptNo,
    Guid? RequestedByDeviceId,
    DateTimeOffset At);
