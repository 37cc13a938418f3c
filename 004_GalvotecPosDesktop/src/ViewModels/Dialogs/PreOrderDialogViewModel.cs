using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Ön sipariş satırı: bir fişe düşecek kalem — ürün, porsiyon, modifier,
/// not, miktar ve liste birim fiyatı.
/// </summary>
public sealed partial class PreOrderLineViewModel : ObservableObject
{
    /// <summary>
    /// Everything but quantity and note is fixed at construction; a different product, portion or
    /// modifier set means a new line.
    /// </summary>
    public PreOrderLineViewModel(
        Guid productId,
        Guid? portionId,
        string name,
        IReadOnlyList<Guid> modifierIds,
        string modifierText,
        decimal listUnitPrice,
        bool fromSetMenu)
    {
        ProductId = productId;
        PortionId = portionId;
        Name = name;
        // The list is stored by reference, so later changes by the caller show up in ModifierIds.
        ModifierIds = modifierIds;
        ModifierText = modifierText;
        ListUnitPrice = listUnitPrice;
        FromSetMenu = fromSetMenu;
    }

    public Guid ProductId { get; }
    public Guid? PortionId { get; }
    public string Name { get; }
    public IReadOnlyList<Guid> ModifierIds { get; }
    public string ModifierText { get; }
    public decimal ListUnitPrice { get; }
    public bool FromSetMenu { get; }

    /// <summary>
    /// Quantity changes also raise QuantityText, so a bound label refreshes without extra wiring.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(QuantityText))]
    private decimal _quantity = 1m;

    [ObservableProperty] private string? _note;

    /// <summary>
    /// "2 ×" gibi — tam sayıdaysa ondalık kısmı göstermez.
    /// </summary>
    public string QuantityText => Quantity == decimal.Truncate(Quantity)
        ? $"{Quantity:0} ×"
        : $"{Quantity:0.###} ×";

    /// <summary>Satırın kalem isteği; <paramref name="slot"/> null ise
    /// satır "Ortak masa"ya aittir.</summary>
    public PreOrderLineRequest ToRequest(int? slot) => new()
    {
        SlotNo = slot,
        ProductId = ProductId,
        PortionId = PortionId,
        Quantity = Quantity,
        ModifierIds = ModifierIds.Count == 0 ? null : ModifierIds.ToList(),
        Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
        FromSetMenu = FromSetMenu,
    };
}

/// <summary>Ön sipariş dialogundaki bir masa dilimi ve satırları.</summary>
public sealed partial class PreOrderSlotViewModel : ObservableObject
{
    /// <summary>
    /// A null number marks the shared table; its title is then "Ortak masa" and IsCommon is true.
    /// </summary>
    public PreOrderSlotViewModel(int? no) => No = no;

    /// <summary>Masa numarası; <c>null</c> "Ortak masa".</summary>
    public int? No { get; }

    public string Title => No is { } n
        ? PreOrderTexts.Slot(n)
        : "Ortak masa";

    /// <summary>Dilim "Ortak masa" ise true.</summary>
    public bool IsCommon => No is null;

    /// <summary>
    /// Lines change in place so bound views see adds and removes; the collection itself is never
    /// replaced.
    /// </summary>
    public ObservableCollection<PreOrderLineViewModel> Lines { get; } = [];

    [ObservableProperty] private bool _isSelected;
}
