/*
 * Immutable table-request record; Kind and Status use QrMenu types rather than strings, and table
 * fields are nullable.
 */
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Contracts.Realtime;

public sealed record TableRequestEvent(
    Guid RequestId,
    Guid? TableId,
    string? TableName,
    QrTableRequestKind Kind,
    QrTableRequestStatus Status,
    int ItemCount,
    int OpenForTable,
    DateTimeOffset At);
