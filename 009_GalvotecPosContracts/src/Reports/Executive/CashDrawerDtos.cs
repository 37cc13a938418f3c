namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
///     One line in a session's count breakdown: a denomination the operator counted, how many pieces,
///     and the money it represents.
/// </summary>
/// <param name="Denomination">The face value of the coin or note that was counted.</param>
/// <param name="Count">How many of that denomination were counted this session.</param>
/// <param name="Amount">The money this line represents.</param>
public sealed record CashCountLineDto(
    decimal Denomination,
    int Count,
    decimal Amount);

/// <summary>
///     The full expansion of one session: the same headline row the user row uses, plus the two
///     detail tables.
/// </summary>
/// <param name="Session">The session header.</param>
/// <param name="Movements">The cash movement events of the session.</param>
/// <param name="CountLines">The session's own denomination breakdown.</param>
public sealed record CashSessionDetailDto(
    CashSessionRowDto Session,
    IReadOnlyList<CashMovementRowDto> Movements,
    IReadOnlyList<CashCountLineDto> CountLines);

/// <summary>
///     One period's roll-up of session differences.
/// </summary>
/// <param name="Label">The label of the period.</param>
/// <param name="Start">The opening day of the period.</param>
/// <param name="SessionCount">Sessions folded into this row.</param>
/// <param name="NetDifference">Sum of session differences, over- and shortage together.</param>
/// <param name="OverageTotal">Sum of the positive differences.</param>
/// <param name="ShortageTotal">Sum of the shortages.</param>
public sealed record CashPeriodRowDto(
    string Label,
    DateOnly Start,
    int SessionCount,
    decimal NetDifference,
    decimal OverageTotal,
    decimal ShortageTotal);
