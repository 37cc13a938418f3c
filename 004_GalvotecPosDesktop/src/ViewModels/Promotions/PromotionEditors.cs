/*
 * Holds the small editable view-model pieces that a promotion editor binds to: selectable products
 * and categories, day and order-channel toggles, a time-window editor, reward tiers, bundle
 * components and preview lines. Each piece is an ObservableObject, so a change to a generated
 * property notifies the bound UI. The bundle component editor is the most involved piece. It takes
 * a resolver that turns its chosen targets into product names for display. It also merges those
 * targets with kept product and category ids when it builds the outgoing target.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Promotions;

namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

public sealed partial class SelectableTarget : ObservableObject
{
    public SelectableTarget(Guid id, string name, bool isCategory, string? group = null)
    {
        Id = id;
        Name = name;
        IsCategory = isCategory;
        Group = group;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsCategory { get; }
    public string? Group { get; }

    /// <summary>
    /// Categories get a fixed suffix, and products show their group after a dot when one is set,
    /// for example "Latte · Drinks".
    /// </summary>
    public string Text => IsCategory
        ? Name + " (kategori)"
        : Group is not null ? Name + " · " + Group : Name;

    [ObservableProperty] private bool _isSelected;
}

public sealed partial class DayToggle : ObservableObject
{
    public DayToggle(DayOfWeek day, string text)
    {
        Day = day;
        Text = text;
    }

    public DayOfWeek Day { get; }
    public string Text { get; }

    [ObservableProperty] private bool _isSelected;
}

public sealed partial class ChannelToggle : ObservableObject
{
    public ChannelToggle(OrderType type, string text, string? hint = null)
    {
        Type = type;
        Text = text;
        Hint = hint;
    }

    public OrderType Type { get; }
    public string Text { get; }
    public string? Hint { get; }

    [ObservableProperty] private bool _isSelected;
}

public sealed partial class TimeWindowEditor : ObservableObject
{
    [ObservableProperty] private string _start = "15:00";
    [ObservableProperty] private string _end = "18:00";

    /// <summary>Bitiş saati başlangıçtan önce ya da ona eşitse pencere gece yarısını geçer.</summary>
    public bool CrossesMidnight =>
        TimeOnly.TryParse(Start, CultureInfo.InvariantCulture, out var start)
        && TimeOnly.TryParse(End, CultureInfo.InvariantCulture, out var end)
        && end <= start;

    /// <summary>
    /// CrossesMidnight is computed, so each edit to either end has to raise its change notification
    /// by hand.
    /// </summary>
    partial void OnStartChanged(string value) => OnPropertyChanged(nameof(CrossesMidnight));

    partial void OnEndChanged(string value) => OnPropertyChanged(nameof(CrossesMidnight));
}

public sealed partial class TierEditor : ObservableObject
{
    [ObservableProperty] private string _threshold = "500";
    [ObservableProperty] private PromotionRewardKind _kind = PromotionRewardKind.Percent;
    [ObservableProperty] private string _value = "5";
}

public sealed partial class BundleComponentEditor : ObservableObject
{
    private const int ShownProductLimit = 12;

    /// <summary>
    /// Maps the current targets to the product names they cover, and IncludedProducts and
    /// IncludedText are built from it.
    /// </summary>
    private readonly Func<IEnumerable<SelectableTarget>, IReadOnlyList<string>> _resolve;

    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private int _quantity = 1;

    /// <summary>
    /// With this resolver every target set resolves to no products, so IncludedText reports an
    /// empty category as soon as any target is added.
    /// </summary>
    public BundleComponentEditor() : this(_ => Array.Empty<string>())
    {
    }

    public BundleComponentEditor(Func<IEnumerable<SelectableTarget>, IReadOnlyList<string>> resolve)
    {
        _resolve = resolve;
        // The computed properties depend on Targets, so they are re-announced on every add, remove
        // or clear.
        Targets.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasTargets));
            OnPropertyChanged(nameof(IncludedProducts));
            OnPropertyChanged(nameof(IncludedText));
        };
    }

    public ObservableCollection<SelectableTarget> Targets { get; } = [];
    public List<Guid> KeptProductIds { get; } = [];
    public List<Guid> KeptCategoryIds { get; } = [];

    public bool HasTargets => Targets.Count > 0 || KeptProductIds.Count > 0 || KeptCategoryIds.Count > 0;

    /// <summary>Seçiciden gelen hedefi bileşene ekler; seçici her seferinde boşa döner.</summary>
    public SelectableTarget? AddTarget
    {
        // The getter always returns null, and the setter raises PropertyChanged, so a bound picker
        // clears itself after each pick. Picking a target whose Id is already present adds
        // nothing.
        get => null;
        set
        {
            if (value is not null && Targets.All(t => t.Id != value.Id)) Targets.Add(value);
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void RemoveTarget(SelectableTarget? target)
    {
        if (target is not null) Targets.Remove(target);
    }

    public IReadOnlyList<string> IncludedProducts => _resolve(Targets);

    public string IncludedText
    {
        get
        {
            // The text is chosen in order: nothing selected, then selections that resolve to no
            // products, then the product list.
            if (!HasTargets) return "Bu bileşen için ürün ya da kategori seçin.";
            var products = IncludedProducts;
            if (products.Count == 0) return "Seçtiğiniz kategorilerde satışta ürün yok.";
            // Only the first twelve names are joined. With 15 products the text lists 12 names and
            // ends with "ve 3 ürün daha".
            var shown = string.Join(", ", products.Take(ShownProductLimit));
            return products.Count <= ShownProductLimit
                ? $"Bu bileşene {products.Count} ürün giriyor: {shown}."
                : $"Bu bileşene {products.Count} ürün giriyor: {shown} ve {products.Count - ShownProductLimit} ürün daha.";
        }
    }

    /// <summary>
    /// Splits the targets by IsCategory, appends the kept ids and removes duplicate ids from each
    /// list.
    /// </summary>
    public PromotionTargetDto ToTarget() => new()
    {
        ProductIds = Targets.Where(t => !t.IsCategory).Select(t => t.Id).Concat(KeptProductIds).Distinct().ToList(),
        CategoryIds = Targets.Where(t => t.IsCategory).Select(t => t.Id).Concat(KeptCategoryIds).Distinct().ToList()
    };
}

public sealed partial class PreviewLineEditor : ObservableObject
{
    [ObservableProperty] private ProductDto? _product;
    [ObservableProperty] private int _quantity = 1;
}

/// <summary>
/// Pairs a value with its display text for a picker.
/// </summary>
public sealed record Choice<T>(T Value, string Text);
