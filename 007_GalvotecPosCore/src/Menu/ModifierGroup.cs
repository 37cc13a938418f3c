/*
 * Owns a list of Modifiers and the minimum and maximum number that may be chosen from it. Update
 * checks the range: neither bound may be negative, and min may not exceed max unless max is 0,
 * which means no upper limit. AddModifier, RemoveModifier and SyncModifiers edit the list.
 * LineBuilder passes ValidateSelectionCount the number of chosen ids that fall in this group.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Menu;

/// <summary>Selection group for portions/add-ons. Min=0 optional; Max=0 unlimited.</summary>
public sealed class ModifierGroup : Entity
{
    private readonly List<Modifier> _modifiers = new();

    public ModifierGroup(string name, int minSelect = 0, int maxSelect = 0, int sortOrder = 0)
    { Update(name, minSelect, maxSelect, sortOrder, true); }

    public string Name { get; private set; } = string.Empty;

    private ModifierGroup() { Name = string.Empty; }
    public int MinSelect { get; private set; }
    public int MaxSelect { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }

    public IReadOnlyList<Modifier> Modifiers => _modifiers;
    public bool IsRequired => MinSelect > 0;

    public void Update(string name, int minSelect, int maxSelect, int sortOrder, bool isActive)
    {
        // Min 2 with max 1 throws; min 3 with max 0 passes, since 0 lifts the cap.
        if (minSelect < 0 || maxSelect < 0 || (maxSelect > 0 && minSelect > maxSelect))
            throw new DomainException("modifier_group_range_invalid");
        Name = RequireText(name, "name_required", 60);
        MinSelect = minSelect;
        MaxSelect = maxSelect;
        SortOrder = sortOrder;
        IsActive = isActive;
    }

    public Modifier AddModifier(string name, ModifierKind kind, decimal priceDelta, int sortOrder = 0)
    {
        // The new modifier takes this group's Id as its owner.
        var modifier = new Modifier(Id, name, kind, priceDelta, sortOrder);
        _modifiers.Add(modifier);
        return modifier;
    }

    public void RemoveModifier(Guid modifierId)
    {
        var existing = _modifiers.FirstOrDefault(m => m.Id == modifierId)
                       ?? throw new NotFoundException("Seçenek", modifierId);
        _modifiers.Remove(existing);
    }

    /// <summary>Diffs the modifier set by Id (create new / update existing by id / remove the rest).</summary>
    public void SyncModifiers(IEnumerable<(Guid? Id, string Name, ModifierKind Kind, decimal PriceDelta,
        int SortOrder, bool IsActive)> modifiers)
    {
        // The input is read twice, so it is materialised once here.
        var desired = modifiers.ToList();
        var keepIds = desired.Where(m => m.Id.HasValue).Select(m => m.Id!.Value).ToHashSet();
        // Removal happens first: any modifier whose id is not listed goes, so input with only null
        // ids clears the list before re-adding.
        _modifiers.RemoveAll(m => !keepIds.Contains(m.Id));
        foreach (var d in desired)
        {
            // An entry whose id matches no current modifier is added as a new modifier rather than
            // rejected.
            var existing = d.Id is { } sid ? _modifiers.FirstOrDefault(x => x.Id == sid) : null;
            if (existing is null)
            {
                var modifier = AddModifier(d.Name, d.Kind, d.PriceDelta, d.SortOrder);
                // New modifiers start active, so an inactive entry needs this second Update.
                if (!d.IsActive) modifier.Update(d.Name, d.Kind, d.PriceDelta, d.SortOrder, false);
            }
            else
            {
                existing.Update(d.Name, d.Kind, d.PriceDelta, d.SortOrder, d.IsActive);
            }
        }
    }

    public void ValidateSelectionCount(int count)
    {
        if (count < MinSelect)
            throw new DomainException("modifier_group_min", Name, MinSelect);
        // With min 1 and max 2, a count of 0 throws modifier_group_min and 3 throws
        // modifier_group_max.
        if (MaxSelect > 0 && count > MaxSelect)
            throw new DomainException("modifier_group_max", Name, MaxSelect);
    }
}
