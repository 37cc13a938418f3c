namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Cash figures for the executive alerts (<see cref="IExecCashFactsProvider"/>): the month's cash
/// shortage, the user short the most, and the sessions whose difference is over the threshold.
/// </summary>
public sealed record ExecCashFacts(
    decimal ShortageThisMonth,
    string? ShortageTopUser,
    int OverThresholdSessions,
    decimal Threshold);
