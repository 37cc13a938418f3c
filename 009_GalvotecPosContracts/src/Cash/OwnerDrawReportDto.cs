using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Cash;

/// <summary>
/// One owner drawing row.
/// </summary>
public sealed record OwnerDrawRowDto(
    Guid Id,
    DateOnly BusinessDate,
    DateTimeOffset CreatedAt,
    string RegisterName,
    string DrawnByName,
    string ApprovedByName,
    Guid? AccountId,
    string AccountName,
    decimal Amount,
    bool IsReversed,
    DateTimeOffset? ReversedAt,
    string ReversedByName,
    string Note);

/// <summary>
/// Net draw per account over the range.
/// </summary>
public sealed record OwnerDrawAccountTotalDto(
    Guid? AccountId,
    string AccountName,
    decimal Net);

/// <summary>
/// Owner drawing report over a date range.
/// </summary>
public sealed record OwnerDrawReportDto(
    string Currency,
    DateOnly From,
    DateOnly To,
    decimal Gross,
    decimal Reversed,
    decimal Net,
    IReadOnlyList<OwnerDrawAccountTotalDto> ByAccount,
    IReadOnlyList<OwnerDrawRowDto> Rows);
