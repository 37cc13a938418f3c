/*
 * Holds rows for picking products or categories into the option preview; a row's visibility is
 * kept apart from its checked state, and each check change calls back into the owner through the
 * supplied action.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Önizlemenin gösterdiği seçenek satırı — ad + ek ücret.</summary>
public sealed record OptionPreviewItem(string Name, string PriceText, bool IsRemove);

/// <summary>Listede gösterilen ürün — toggle ile önizlemeye alınıp çıkarılır.</summary>
public sealed partial class OptionProductRow(
    Guid? productId, Guid categoryId, string name, bool isCategory, bool isChecked, Action changed) : ObservableObject
{
    private readonly Action _changed = changed;
    public Guid? ProductId { get; } = productId;
    public Guid CategoryId { get; } = categoryId;
    public string Name { get; } = name;
    public bool IsCategory { get; } = isCategory;
    [ObservableProperty]
    private bool _isChecked = isChecked;
    [ObservableProperty] private bool _isVisible = true;

    /// <summary>
    /// Runs the owner's callback after the generated IsChecked setter stores a changed value.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _changed?.Invoke();
}
