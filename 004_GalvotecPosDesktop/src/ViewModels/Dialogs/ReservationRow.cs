/*
 * Wraps one reservation for display in the reservation list. All texts and flags are computed from
 * the wrapped object on each read, so they follow that object's current values.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Rezervasyon listesinin satırı.</summary>
public sealed class ReservationRow
{
    public ReservationRow(ReservationDto dto) => Dto = dto;

    public ReservationDto Dto { get; }

    public Guid Id => Dto.Id;

    /// <summary>Rezervasyonun yerel saati.</summary>
    public string TimeText => Dto.ReservedFor.ToLocalTime().ToString("HH:mm");

    public string Name => Dto.CustomerName;

    public string PhoneMasked => Dto.PhoneMasked;

    /// <summary>Masa seçilmediyse sonra seçileceği yazılır.</summary>
    public string TableText => Dto.TableName ?? "Masa sonra seçilecek";

    public string PartyText => $"{Dto.PartySize} kişi";

    public string LeadText => ReservationTexts.LeadText(Dto.LockLeadMinutes) + " önce rezerve";

    /// <summary>
    /// The masked phone is left out when empty, so a row without a phone shows only the lead text.
    /// </summary>
    public string SubText => string.IsNullOrEmpty(PhoneMasked) ? LeadText : $"{PhoneMasked} · {LeadText}";

    public string? Note => Dto.Note;

    /// <summary>Rezervasyonun durumu ve aşaması — satırda görülsün diye.</summary>
    public string PhaseText => ReservationTexts.PhaseText(Dto.Status, Dto.Phase);

    /// <summary>Satırda gösterilen kısa aşama etiketi.</summary>
    public string PhaseTag => ReservationTexts.PhaseTag(Dto.Status, Dto.Phase);

    /// <summary>
    /// Only Pending or Booked reservations can be marked as arrived.
    /// </summary>
    public bool CanArrive => Dto.Status is ReservationStatus.Pending or ReservationStatus.Booked;

    public string PreOrderText => ReservationDialogViewModel.PreOrderSummaryText(Dto);
}
