/*
 * Request bodies for acting on a line's time charge and for setting an area's time-charge
 * defaults, limited by validation attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Orders;

public sealed record TimeChargeRequest
{
    public TimeChargeAction Action { get; init; }
    public Guid? LineId { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    [StringLength(200)]
    public string? Reason { get; init; }
}

public sealed record AreaTimeChargeRequest
{
    public Guid? ProductId { get; init; }
    /// <summary>
    /// Omitted values default to one-hour units, no tolerance, one minimum unit and automatic
    /// start.
    /// </summary>
    [Range(5, 1440)]
    public int UnitMinutes { get; init; } = 60;
    [Range(0, 1439)]
    public int ToleranceMinutes { get; init; }
    [Range(1, 24)]
    public int MinimumUnits { get; init; } = 1;
    public bool AutoStart { get; init; } = true;
}
