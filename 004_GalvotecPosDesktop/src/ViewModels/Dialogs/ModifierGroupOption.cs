/*
 * Models one modifier group for a selection view and builds one child option for each active
 * modifier, in sort order. Each child reports its selection changes back through OnOptionChanged.
 * That method enforces the group's selection limit and then runs the callback supplied by the
 * owner. NotifyValidity re-raises the derived validity and status properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed class ModifierGroupOption : ObservableObject
{
    private readonly Action _changed;
    public ModifierGroupOption(ModifierGroupDto group, Action changed)
    {
        Group = group; _changed = changed;
        // Inactive modifiers are dropped here, so SelectedCount and IsValid count only the listed
        // options.
        Options = group.Modifiers
            .Where(m => m.IsActive)
            .OrderBy(m => m.SortOrder)
            .Select(m => new ModifierOption(m, this))
            .ToList();
    }

    public ModifierGroupDto Group { get; }
    public IReadOnlyList<ModifierOption> Options { get; }
    public string Name => Group.Name;
    public bool IsSingle => Group.MaxSelect == 1;
    public bool IsRequired => Group.MinSelect > 0;

    /// <summary>
    /// A MaxSelect of 0 means there is no upper limit. Min 0 and Max 0 reads optional, Min 2 and
    /// Max 2 exactly 2, Min 0 and Max 3 up to 3, and Min 1 and Max 3 the range.
    /// </summary>
    public string RuleText => Group.MinSelect == 0 && Group.MaxSelect == 0
        ? Strings.Options_Optional
        : Group.MaxSelect == 0
            ? string.Format(Strings.Options_AtLeast, Group.MinSelect)
            : Group.MinSelect == Group.MaxSelect
                ? string.Format(Strings.Options_Exactly, Group.MinSelect)
                : Group.MinSelect == 0
                    ? string.Format(Strings.Options_UpTo, Group.MaxSelect)
                    : string.Format(Strings.Options_Range, Group.MinSelect, Group.MaxSelect);

    public int SelectedCount => Options.Count(o => o.IsSelected);
    /// <summary>
    /// With Min 1 and Max 0, two selections are valid; with Max 2, three selections are not.
    /// </summary>
    public bool IsValid      => SelectedCount >= Group.MinSelect && (Group.MaxSelect == 0 || SelectedCount <= Group.MaxSelect);
    /// <summary>
    /// A required group that is still short shows how many more picks are needed, so Min 2 with
    /// none selected shows 2.
    /// </summary>
    public string StatusText => IsRequired
        ? (IsValid ? "Tamam" : "Zorunlu · " + string.Format("{0} seçin", Group.MinSelect - SelectedCount))
        : Group.MaxSelect > 0
            ? "İsteğe bağlı · " + string.Format("En çok {0}", Group.MaxSelect).ToLower(Money.Turkish)
            : "İsteğe bağlı";
    public string? StatusTag => IsRequired ? (IsValid ? "Success" : "Warning") : null;

    public bool IsRemembered { get; internal set; }

    public void NotifyValidity()
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusTag));
        OnPropertyChanged(nameof(SelectedCount));
    }

    internal void ClearRemembered()
    {
        if (!IsRemembered) return;
        IsRemembered = false;
        OnPropertyChanged(nameof(IsRemembered));
    }

    internal void OnOptionChanged(ModifierOption option, bool selected)
    {
        // Single-choice groups swap the selection, and other groups undo a pick that exceeds
        // MaxSelect. Each such unset re-enters this method with selected false, so _changed can
        // run more than once per click.
        if (selected && IsSingle)
            foreach (ModifierOption other in Options.Where(o => !ReferenceEquals(o, option) && o.IsSelected))
                other.IsSelected = false;
        else if (selected && Group.MaxSelect > 0 && SelectedCount > Group.MaxSelect)
            option.IsSelected = false;
        _changed();
    }
}
