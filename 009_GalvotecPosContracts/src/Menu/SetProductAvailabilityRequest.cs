namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// On/off toggle for a single product's sold-out flag.
/// </summary>
public sealed record SetProductAvailabilityRequest
{
    /// <summary>
    /// True marks the product sold out; the default false does not.
    /// </summary>
    public bool SoldOut { get; init; }
}
