/*
 * Holds a named tax rate given as a percentage, validated both on creation and on each update.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Menu;

public sealed class TaxRate : Entity
{
    private TaxRate() { Name = string.Empty; } // EF Core

    public TaxRate(string name, decimal ratePercent)
    {
        Name = RequireText(name, "name_required", 40);
        RatePercent = ValidateRate(ratePercent);
        IsActive = true;
    }

    public string Name { get; private set; }
    public decimal RatePercent { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string name, decimal ratePercent, bool isActive)
    {
        Name = RequireText(name, "name_required", 40);
        RatePercent = ValidateRate(ratePercent);
        IsActive = isActive;
    }

    public static decimal ValidateRate(decimal ratePercent)
    {
        // The 0 to 100 inclusive range is checked before rounding, so 100.004 is rejected.
        // Accepted values round to two places with decimal.Round's default to-even rule, so 18.005
        // becomes 18.00.
        if (ratePercent < 0 || ratePercent > 100)
            throw new DomainException("tax_rate_invalid");
        return decimal.Round(ratePercent, 2);
    }
}
