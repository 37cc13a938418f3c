/*
 * Wraps a reservation table option so the reservation form can list it, exposing the table's
 * fields plus a detail line, with IsSelected as its only changeable state.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Floor;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Rezervasyon formu masa denetimi — boş/dolu + çakışan saat etiketi.</summary>
public sealed partial class ReservationTableChoice : ObservableObject
{
    public ReservationTableChoice(ReservationTableOptionDto dto)
    {
        Dto = dto;
    }

    public ReservationTableOptionDto Dto { get; }
    public Guid Id => Dto.TableId;
    public string Name => Dto.Name;
    /// <summary>
    /// Available tables show area and capacity; occupied ones show the conflicting time text
    /// instead.
    /// </summary>
    public string Detail => Dto.Available
        ? $"{Dto.AreaName} · {Dto.Capacity} kişilik"
        : "Bu saatte dolu: " + Dto.ConflictText;
    public bool Available => Dto.Available;

    [ObservableProperty]
    private bool _isSelected;
}
