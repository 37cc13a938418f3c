/*
 * Sorts the admin sections into themed groups for a nested navigation tree. AdminNavigation holds
 * the group names, one glyph per group and a fixed table that maps each section type to a group.
 * Arrange sorts sections by that table and writes each section's Group. AdminNavGroup wraps one
 * group's items and mirrors the owner view model's SelectedSection: it reports that selection only
 * when the selection belongs to this group, and it forwards new selections to the owner. The group
 * does not watch the owner, so RaiseSelection has to be called when the owner's selection changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Nav gezinti gruplarını tanımlar — yönetim bölümleri tematik gruplara toplanır.
/// </summary>
public static class AdminNavigation
{
    /// <summary>
    /// Each name is both the heading text shown to the user and the key that GroupGlyph and the
    /// Order table match on.
    /// </summary>
    public const string Menu = "Menü ve satış";
    public const string Floor = "Salon ve rezervasyon";
    public const string People = "Personel ve müşteriler";
    public const string Delivery = "Paket servis ve QR";
    public const string Devices = "Cihazlar ve bağlantılar";
    public const string Business = "İşletme";
    public const string System = "Sistem";
    public const string MoreSettings = "Diğer ayarlar";
    public const string Other = "Diğer";

    /// <summary>Grup başlığı için Segoe MDL2 glifi.</summary>
    public static string GroupGlyph(string group) => group switch
    {
        Menu => "\uE8A1",
        Floor => "\uE80F",
        People => "\uE716",
        Delivery => "\uE806",
        Devices => "\uE7F8",
        Business => "\uE821",
        System => "\uE713",
        _ => "\uE712"
    };

    /// <summary>
    /// Bölümleri Order listesindeki sıraya göre dizer; listede olmayanlar kayıt sırasıyla
    /// sona eklenir ve Diğer grubuna düşer.
    /// </summary>
    public static List<AdminSection> Arrange(IEnumerable<AdminSection> sections)
    {
        // Maps each section type to its position in Order; ToDictionary throws if a type is listed
        // twice.
        var index = Order.Select((o, i) => (o.Type, i)).ToDictionary(x => x.Type, x => x.i);
        // Listed types sort by their Order position, and unlisted ones get Order.Count plus their
        // input index, so they follow every listed type in their input order; with 29 entries, an
        // unlisted section at input index 3 gets key 32.
        var ordered = sections
            .Select((s, i) => (S: s, I: i))
            .OrderBy(x => index.TryGetValue(x.S.GetType(), out var o) ? o : Order.Count + x.I)
            .Select(x => x.S)
            .ToList();
        foreach (var s in ordered)
        {
            // FirstOrDefault on a value tuple yields a default tuple whose Group is null for
            // unlisted types, which sends them to Other.
            s.Group = Order.FirstOrDefault(o => o.Type == s.GetType()).Group ?? Other;
        }

        return ordered;
    }

    /// <summary>
    /// List position is both the sort order and the group assignment; GetType is compared exactly,
    /// so a subclass of a listed type counts as unlisted.
    /// </summary>
    public static readonly IReadOnlyList<(Type Type, string Group)> Order =
    [
        (typeof(MenuAdminSection), Menu),
        (typeof(ModifierGroupsAdminSection), Menu),
        (typeof(Promotions.PromotionsAdminSection), Menu),
        (typeof(ImportAdminSection), Menu),
        (typeof(FloorAdminSection), Floor),
        (typeof(ReservationAdminSection), Floor),
        (typeof(UsersAdminSection), People),
        (typeof(CustomerAccountsAdminSection), People),
        (typeof(DeliveryAdminSection), Delivery),
        (typeof(CouriersAdminSection), Delivery),
        (typeof(QrMenuAdminSection), Delivery),
        (typeof(CashRegistersAdminSection), Devices),
        (typeof(DevicesAdminSection), Devices),
        (typeof(ConnectionsAdminSection), Devices),
        (typeof(FiscalAdminSection), Devices),
        (typeof(PrintersAdminSection), Devices),
        (typeof(BranchAdminSection), Business),
        (typeof(LicenseAdminSection), Business),
        (typeof(SettingsAdminSection), System),
        (typeof(SoundSettingsViewModel), System),
        (typeof(BackupAdminSection), System),
        (typeof(UpdateAdminSection), System),
        (typeof(SupportAdminSection), System),
        (typeof(OwnerAppAdminSection), MoreSettings),
        (typeof(CustomerDisplayAdminSection), MoreSettings),
        (typeof(CupLabelAdminSection), MoreSettings),
        (typeof(MenuBoardAdminSection), MoreSettings),
        (typeof(BlockedCallersAdminSection), MoreSettings),
        (typeof(ModulesAdminSection), MoreSettings),
    ];
}

/// <summary>
/// TreeView'ın iç içe düğümü: grup başlığı + alt bölüm listesi.
/// </summary>
public sealed partial class AdminNavGroup(AdminViewModel owner, string name, IReadOnlyList<AdminSection> items)
    : ObservableObject
{
    private readonly AdminViewModel _owner = owner;

    public string Name { get; } = name;

    /// <summary>
    /// Computed once from the name; unknown names get the fallback glyph.
    /// </summary>
    public string Glyph { get; } = AdminNavigation.GroupGlyph(name);

    public IReadOnlyList<AdminSection> Items { get; } = items;

    /// <summary>
    /// Bu grupta seçili olan bölüm; seçim başka bir gruptaysa null.
    /// </summary>
    public AdminSection? Selected
    {
        // Returns null when the owner's selection is in another group, so only one group's tree
        // shows a selected item.
        get => _owner.SelectedSection is { } s && Items.Contains(s) ? s : null;
        // A null from the view, such as when the tree clears its selection, is ignored, so the
        // owner keeps its current section.
        set { if (value is not null) _owner.SelectedSection = value; }
    }

    public bool HasSelection => Selected is not null;

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Expansion is left to the owner, which can change IsExpanded on this and other groups.
    /// </summary>
    [RelayCommand]
    private void Toggle() => _owner.ToggleGroup(this);

    /// <summary>
    /// Both properties are derived from the owner's state, so their change notices must be raised
    /// by hand.
    /// </summary>
    internal void RaiseSelection()
    {
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasSelection));
    }
}
