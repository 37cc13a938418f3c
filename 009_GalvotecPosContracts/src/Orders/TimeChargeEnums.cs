namespace Galvotec.Pos.Contracts.Orders;

/// <summary>A table's hourly charge setting. Inherit is 0, so an unset table follows its area.</summary>
public enum TableTimeChargeMode
{
    Inherit = 0,
    Off = 1,
    Custom = 2
}

/// <summary>State of a line's time-charge counter, numbered as the core enum.</summary>
public enum TimeChargeState
{
    Running = 1,
    Paused = 2,
    Stopped = 3
}

/// <summary>What a time-charge request does to the counter.</summary>
public enum TimeChargeAction
{
    Start = 1,
    Pause = 2,
    Resume = 3,
    Stop = 4,
    AdjustStart = 5
}
