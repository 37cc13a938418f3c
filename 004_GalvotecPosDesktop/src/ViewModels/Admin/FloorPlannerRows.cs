using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Bir alanı sol listede temsil eder.</summary>
public sealed class FloorAreaRow
{
    public FloorAreaRow(AreaDto dto) => Dto = dto;

    public AreaDto Dto { get; }

    public Guid Id => Dto.Id;
    public string Name => Dto.Name;
    /// <summary>
    /// Counted from the DTO's table list at read time; replacing Dto is the only way to change it.
    /// </summary>
    public int TableCount => Dto.Tables.Count;
    public string CountText => $"{TableCount} masa";
}

/// <summary>
/// Tuvaldaki bir masa kartı. Düzenleme formunun masayla tek yönlü senkronu için ad ve
/// kapasite metin halleri gözlemlenebilir tutulur — form yazarken kart anında aynı değeri
/// gösterir.
/// </summary>
public sealed partial class FloorTableRow : ObservableObject
{
    public FloorTableRow(TableDto dto) => Apply(dto);

    public TableDto Dto { get; private set; }

    public Guid Id => Dto.Id;

    [ObservableProperty]
    private string _nameText = string.Empty;

    [ObservableProperty]
    private string _capacityText = string.Empty;

    /// <summary>Ödeme alınmamış bir hesabı var — kilitli, masa yapısı değişmez.</summary>
    public bool IsBusy
        => Dto.Status is TableStatus.Occupied or TableStatus.BillRequested;

    /// <summary>
    /// The form edits NameText and CapacityText directly; Apply overwrites both with the DTO's
    /// values, so any unsaved form text is lost.
    /// </summary>
    internal void Apply(TableDto dto)
    {
        Dto = dto;
        NameText = dto.Name;
        // Capacity is shown as text in the Turkish culture so the card matches what the edit form
        // writes into CapacityText.
        CapacityText = dto.Capacity.ToString(Domain.Money.Turkish);
        // Apply replaces Dto, and IsBusy is computed from Dto with no field of its own, so nothing
        // else notifies the view; without this line a table's lock state would stay stale after a
        // status change.
        OnPropertyChanged(nameof(IsBusy));
    }
}

/// <summary>
/// Pasif listede bir masa satırı; <paramref name="AreaName"/> verilmişse ayrıntıda
/// kapasitenin önüne eklenir.
/// </summary>
public sealed record PassiveTableRow(TableDto Dto, string? AreaName)
{
    public Guid Id => Dto.Id;
    public string Name => Dto.Name;

    public string Detail
        => string.IsNullOrEmpty(AreaName)
            ? string.Format(Domain.Money.Turkish, "{0} kişilik", Dto.Capacity)
            : string.Format(Domain.Money.Turkish, "{0} · {1} kişilik", AreaName, Dto.Capacity);
}

/// <summary>Seçilebilir bir yerleşim şablonu.</summary>
public sealed record FloorTemplateChoice(FloorTemplate Template)
{
    public string Name => Template.Name;
    public string Description => Template.Description;
    public string CountText => $"{Template.TableCount} masa";
}
