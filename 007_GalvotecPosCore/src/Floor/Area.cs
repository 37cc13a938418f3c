/*
 * Models a floor area with a display name, sort order, an optional service-charge rate, an active
 * flag and its own time-charge settings. Update checks and sets the basic fields, and
 * SetTimeCharge checks and sets the time-charge fields. TimeChargeFor then combines a table's own
 * mode with those area settings to decide which charge the table opens with.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Floor;

public sealed class Area : Entity
{
    public string Name { get; private set; } = string.Empty;
    public int SortOrder { get; private set; }

    /// <summary>Null -> the restaurant default rate applies.</summary>
    public decimal? ServiceChargePercent { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>The single time-chargeable product of this area; null means area charge is off.</summary>
    public Guid? TimeChargeProductId { get; private set; }
    /// <summary>
    /// These defaults still matter when the area has no product, because a Custom table borrows the
    /// area's unit, tolerance, minimum and auto-start.
    /// </summary>
    public int TimeChargeUnitMinutes { get; private set; } = 60;
    public int TimeChargeToleranceMinutes { get; private set; }
    public int TimeChargeMinimumUnits { get; private set; } = 1;
    public bool TimeChargeAutoStart { get; private set; } = true;

    public TimeChargeRule? TimeChargeRule => TimeChargeProductId.HasValue
        ? new TimeChargeRule(TimeChargeUnitMinutes, TimeChargeToleranceMinutes, TimeChargeMinimumUnits)
        : null;

    /// <summary>
    /// The charge a table opens with, resolving its own setting over the area's.
    /// Null means no charge at this table.
    /// </summary>
    public EffectiveTimeCharge? TimeChargeFor(Table table)
    {
        // Off gives no product, Custom takes the table's own product, and any other mode falls
        // back to the area's. For example, a Custom table with no product of its own also ends up
        // with null.
        var productId = table.TimeChargeMode switch
        {
            TableTimeChargeMode.Off => null,
            TableTimeChargeMode.Custom => table.TimeChargeProductId,
            _ => TimeChargeProductId,
        };
        if (productId is null) return null;
        return new EffectiveTimeCharge(productId.Value,
            new TimeChargeRule(TimeChargeUnitMinutes, TimeChargeToleranceMinutes, TimeChargeMinimumUnits),
            TimeChargeAutoStart);
    }

    private Area() { Name = string.Empty; }

    public Area(string name, int sortOrder = 0)
    {
        Update(name, sortOrder, null, true);
    }

    public void Update(string name, int sortOrder, decimal? serviceChargePercent, bool isActive)
    {
        Name = RequireText(name, KodMessage.NameRequired, 60);
        SortOrder = sortOrder;
        // A null rate skips this check, so 0 and 100 are both allowed as bounds for a set rate.
        if (serviceChargePercent is < 0 or > 100)
            throw new DomainException(KodMessage.PercentInvalid);
        ServiceChargePercent = serviceChargePercent;
        IsActive = isActive;
    }

    public void SetTimeCharge(
        Guid? productId, int unitMinutes, int toleranceMinutes, int minimumUnits, bool autoStart)
    {
        // Null is accepted and turns area charging off; only an empty id is refused.
        if (productId == Guid.Empty)
            throw new DomainException(KodMessage.ValidationFailed);

        var rule = new TimeChargeRule(unitMinutes, toleranceMinutes, minimumUnits);
        rule.Validate();

        // If Validate throws, none of the fields below change.
        TimeChargeProductId = productId;
        TimeChargeUnitMinutes = rule.UnitMinutes;
        TimeChargeToleranceMinutes = rule.ToleranceMinutes;
        TimeChargeMinimumUnits = rule.MinimumUnits;
        TimeChargeAutoStart = autoStart;
    }
}
