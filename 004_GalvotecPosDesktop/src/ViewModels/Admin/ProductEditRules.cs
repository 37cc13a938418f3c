using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>One porsiyon row in the admin product dialog. The row
/// carries its Guid (null = new) so an edit keeps the server's
/// porsiyon identity across re-saves.</summary>
public sealed partial class PortionEditRow(Guid? id, string name, string price)
    : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Read-only: a row's identity never changes while it is edited; only the name and prices do.
    /// </summary>
    public Guid? Id { get; } = id;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _name = name;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _price = price;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _deliveryPrice = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _takeAwayPrice = string.Empty;
}

/// <summary>Bagli grup checkbox satiri.</summary>
public sealed partial class GroupToggle(ModifierGroupDto group, bool isChecked)
    : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public ModifierGroupDto Group { get; } = group;

    /// <summary>Checkbox etiketi.</summary>
    public string Name => Group.Name;

    /// <summary>Checkbox alt satiri — modifier sayisi + secim araligi.
    /// <see cref="ModifierGroupsAdminSection.RangeText"/> ile ayni
    /// formatlayici.</summary>
    public string Detail => string.Format(
        Strings.Mgr_GroupDetail, Group.Modifiers.Count,
        ModifierGroupsAdminSection.RangeText(Group.MinSelect, Group.MaxSelect));

    /// <summary>
    /// Two-way bound to the checkbox; the rest of the row comes from Group and is fixed.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isChecked = isChecked;
}

/// <summary>Pure rules behind the admin product dialog — extracted so
/// the validation is testable without driving a modal WPF window.</summary>
public static class ProductEditRules
{
    /// <summary>Turn the dialog's portion rows into a wire list:
    /// blank-name rows dropped, prices parsed, duplicates rejected.
    /// Returns the error message on failure.</summary>
    public static List<PortionRequest>? Portions(IEnumerable<PortionEditRow> rows, out string? error)
    {
        error = null;
        var list = new List<PortionRequest>();
        // SortOrder counts only rows that are kept, so rows named "A", blank, "B" get orders 0 and
        // 1 with no gap.
        var order = 0;
        foreach (var r in rows)
        {
            // A blank name means "no portion", so such a row is dropped even when its price is
            // invalid.
            if (string.IsNullOrWhiteSpace(r.Name)) continue;
            // A negative price fails like unparseable text; zero is allowed. Only Price is
            // checked; the delivery and take-away prices are not read here.
            if (!Money.TryParse(r.Price, out var price) || price < 0)
            {
                error = string.Format(Strings.Mgr_PortionPriceInvalid, r.Name.Trim());
                return null;
            }
            list.Add(new()
            {
                Id = r.Id,
                Name = r.Name.Trim(),
                Price = price,
                SortOrder = order++,
            });
        }
        // The duplicate check runs after the loop on trimmed names, ignoring case under the
        // current culture, so "Large" and " large " clash. A price error in any row is reported
        // first.
        if (list.Select(p => p.Name)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != list.Count)
        {
            error = Strings.Mgr_PortionDuplicate;
            return null;
        }
        // May be empty when every row is blank; that is a valid result with a null error, not a
        // failure.
        return list;
    }
}
