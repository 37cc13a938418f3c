/*
 * Describes one option in a modifier group and its price delta. Update enforces the sign rule: a
 * Remove option may cost zero or less, and any other kind zero or more. The internal constructor
 * records the owning group, then runs Update with the option active.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Menu;

/// <summary>Option within a group with its own price delta.</summary>
public sealed class Modifier : Entity
{
    public string Name { get; private set; } = string.Empty;

    private Modifier() { Name = string.Empty; }

    internal Modifier(Guid groupId, string name, ModifierKind kind, decimal priceDelta, int sortOrder)
    {
        ModifierGroupId = groupId;
        Update(name, kind, priceDelta, sortOrder, true);
    }
    public Guid ModifierGroupId { get; private set; }
    public ModifierKind Kind { get; private set; }
    public decimal PriceDelta { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string name, ModifierKind kind, decimal priceDelta, int sortOrder, bool isActive)
    {
        Name = RequireText(name, "name_required", 60);
        // A Remove option at -1.50 passes; the same -1.50 on any other kind throws price_invalid
        // below.
        if (kind == ModifierKind.Remove && priceDelta > 0)
            throw new DomainException("modifier_remove_price");
        if (kind != ModifierKind.Remove && priceDelta < 0)
            throw new DomainException("price_invalid");

        Kind = kind;
        // The sign checks run on the raw value, before rounding.
        PriceDelta = MoneyMath.Round(priceDelta);
        SortOrder = sortOrder;
        IsActive = isActive;
    }
}
