/*
 * View model for one table tile on the floor plan. It is filled from a full TableDto snapshot and
 * later patched by realtime TableStatusChangedEvent messages. Both Apply overloads end by calling
 * Tick with the current time, which recomputes the elapsed text, the time-charge text and the ring
 * values from the updated state. Computed properties such as PeopleText and AccessibleName have no
 * backing field, so the NotifyPropertyChangedFor attributes on the fields they read are what make
 * bindings refresh them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class TableTileViewModel : ObservableObject
{
	/// <summary>
	/// Builds everything through Apply, so a new tile already has its elapsed and ring state
	/// computed.
	/// </summary>
	public TableTileViewModel(TableDto dto)
	{
		Apply(dto);
	}

	public Guid Id { get; private set; }

	public Guid AreaId { get; private set; }

	public Guid? ReservationId => Reservation?.ReservationId;

	public bool ReservationBusy => Reservation?.TableBusy == true;

	public string? ReservationBadge
	{
		get
		{
			var r = Reservation;
			// Returns null unless a reservation exists and it marks the table as busy.
			if (r is null || !r.TableBusy) return null;
			return string.Format(
				Money.Turkish,
				"{0} rezervasyon · {1}",
				ReservationTexts.FormatTime(TimeOnly.FromDateTime(r.ReservedFor.ToLocalTime().DateTime)),
				r.CustomerName);
		}
	}

	[NotifyPropertyChangedFor(nameof(AccessibleName))]
	[ObservableProperty]
	private string _name = string.Empty;

	[NotifyPropertyChangedFor(nameof(PeopleText), nameof(AccessibleName))]
	[ObservableProperty]
	private int _capacity;

	public string StatusText => DisplayNames.Of(Status);

	[NotifyPropertyChangedFor(nameof(PeopleText), nameof(AccessibleName))]
	[ObservableProperty]
	private int? _guestCount;

	public string? ReservedTimeText
	{
		get
		{
			var r = Reservation;
			// Prefers the reservation snapshot. Otherwise it takes a leading time from the note: "
			// 19:30 · ..." gives "19:30", and a note that does not start with a time gives null.
			if (r is not null)
				return r.ReservedFor.ToLocalTime().ToString("HH:mm", Money.Turkish);
			var fromNote = ReservationNote;
			if (fromNote is not null)
			{
				var m = Regex.Match(fromNote, @"^\s*(\d{1,2}:\d{2})");
				if (m.Success) return m.Groups[1].Value;
			}
			return null;
		}
	}

	[NotifyPropertyChangedFor(nameof(StatusText), nameof(IsFree), nameof(StatusShort), nameof(PeopleText), nameof(HasRing), nameof(AccessibleName))]
	[ObservableProperty]
	private TableStatus _status;

	public string StatusShort => Status == TableStatus.BillRequested ? "Hesap" : StatusText;

	[ObservableProperty]
	private Guid? _orderId;

	[ObservableProperty]
	private int? _orderNo;

	[NotifyPropertyChangedFor(nameof(TotalText), nameof(AccessibleName))]
	[ObservableProperty]
	private decimal? _total;

	public string? TotalText => Total is { } t ? Money.Format(t, "TRY") : null;

	[ObservableProperty]
	private string? _waiter;

	[NotifyPropertyChangedFor(nameof(AccessibleName))]
	[ObservableProperty]
	private bool _awaitingFiscalReceipt;

	[ObservableProperty]
	private DateTimeOffset? _occupiedSince;

	[ObservableProperty]
	private string? _elapsedText;

	[ObservableProperty]
	private TableTimeChargeDto? _timeCharge;

	[ObservableProperty]
	private string? _timeChargeText;

	[ObservableProperty]
	private bool _isLastOpened;

	[NotifyPropertyChangedFor(nameof(AccessibleName))]
	[ObservableProperty]
	private int? _elapsedMinutes;

	[ObservableProperty]
	private Geometry? _ringArc;

	[ObservableProperty]
	private bool _ringLate;

	[ObservableProperty]
	private string? _ringValue;

	[ObservableProperty]
	private string? _ringUnit;

	[NotifyPropertyChangedFor(nameof(HasRequest), nameof(RequestBadgeText))]
	[ObservableProperty]
	private int _requestCount;

	[NotifyPropertyChangedFor(nameof(RequestBadgeText), nameof(IsOrderRequest))]
	[ObservableProperty]
	private QrTableRequestKind? _requestKind;

	[NotifyPropertyChangedFor(nameof(ReservedTimeText))]
	[ObservableProperty]
	private string? _reservationNote;

	[NotifyPropertyChangedFor(nameof(ReservationId), nameof(ReservationBusy), nameof(ReservationBadge), nameof(ReservedTimeText))]
	[ObservableProperty]
	private TableReservationDto? _reservation;

	/// <summary>
	/// A free table, or one with no or zero guest count, shows capacity only. For example, capacity
	/// 4 with 3 guests shows "3/4", while an empty table shows "4".
	/// </summary>
	public string PeopleText => IsFree || GuestCount is not > 0
		? Capacity.ToString(Money.Turkish)
		: $"{GuestCount}/{Capacity}";

	public bool HasRing => Status is TableStatus.Occupied or TableStatus.BillRequested;

	public string AccessibleName
	{
		get
		{
			// Joins spoken parts with ", ". The currency symbol is stripped and " lira" is
			// appended so the amount is read out as a word. The total is left out for free tables.
			var parts = new List<string> { Name, StatusText.ToLower(Money.Turkish) };
			if (HasRing && ElapsedMinutes is { } min) parts.Add($"{min} dakika");
			parts.Add($"{(IsFree || GuestCount is not > 0 ? Capacity : GuestCount!.Value)} kişi");
			if (Total is { } t && !IsFree) parts.Add(Money.Format(t, "TRY").Replace("₺", "").Trim() + " lira");
			if (AwaitingFiscalReceipt) parts.Add("Fiş bekliyor".ToLower(Money.Turkish));
			return string.Join(", ", parts);
		}
	}

	/// <summary>
	/// Reserved counts as free, so reserved tables show no guest ratio, total, time charge or ring.
	/// </summary>
	public bool IsFree => Status is TableStatus.Empty or TableStatus.Reserved;

	/// <summary>
	/// Overwrites every field from the snapshot, nulls included. This makes it suitable for a full
	/// refresh.
	/// </summary>
	public void Apply(TableDto t)
	{
		Id = t.Id;
		AreaId = t.AreaId;
		Name = t.Name;
		Capacity = t.Capacity;
		GuestCount = t.GuestCount;
		Status = t.Status;
		OrderId = t.CurrentOrderId;
		OrderNo = t.CurrentOrderNo;
		Total = t.CurrentTotal;
		AwaitingFiscalReceipt = t.AwaitingFiscalReceipt;
		Waiter = t.WaiterName;
		OccupiedSince = t.OccupiedSince;
		ReservationNote = t.ReservationNote;
		Reservation = t.Reservation;
		TimeCharge = t.TimeCharge;
		Tick(DateTimeOffset.Now);
	}

	/// <summary>
	/// The event carries no name, capacity, area or waiter, so those keep their current values,
	/// except where freeing the table clears them.
	/// </summary>
	public void Apply(TableStatusChangedEvent e)
	{
		Status = e.Status;
		OrderId = e.CurrentOrderId;
		OrderNo = e.OrderNo;
		Total = e.TotalAmount;
		AwaitingFiscalReceipt = e.AwaitingFiscalReceipt;
		// Freeing the table clears the occupancy start, waiter and guest count, so the next
		// seating starts a fresh timer.
		if (e.Status is TableStatus.Empty or TableStatus.Reserved)
		{
			OccupiedSince = null;
			Waiter = null;
			GuestCount = null;
		}
		else if (OccupiedSince is null)
		{
			// Keeps an existing start time, so repeated status events on an occupied table do not
			// reset the elapsed clock.
			OccupiedSince = e.At;
		}

		Reservation = e.Reservation;
		// Time charges are dropped for free states, matching the IsFree check in Tick.
		TimeCharge = e.Status is TableStatus.Empty or TableStatus.Reserved ? null : e.TimeCharge;
		// The note is cleared for any status but Reserved. A reserved table keeps its existing
		// note or gets one built from the snapshot as "time · customer · N kişi".
		if (e.Status != TableStatus.Reserved)
		{
			ReservationNote = null;
		}
		else if (e.Reservation is { } snap && ReservationNote is null)
		{
			ReservationNote = string.Format(
				Money.Turkish,
				"{0} · {1} · {2} kişi",
				ReservationTexts.FormatTime(TimeOnly.FromDateTime(snap.ReservedFor.ToLocalTime().DateTime)),
				snap.CustomerName,
				snap.PartySize);
		}

		Tick(DateTimeOffset.Now);
	}

	public void Tick(DateTimeOffset now)
	{
		// Computed first, so the time-charge summary follows the clock even when the early return
		// below skips the ring work.
		TimeChargeText = TimeCharge is not null && !IsFree ? TimeChargeTexts.Summary(TimeCharge, now) : null;

		// A table with no start time, or a free table, has all elapsed and ring values reset.
		if (OccupiedSince is not { } since || IsFree)
		{
			ElapsedText = null;
			ElapsedMinutes = null;
			RingArc = null;
			RingLate = false;
			RingValue = null;
			RingUnit = null;
			return;
		}

		// Minutes are truncated, and a start later than now is clamped to 0. For example, 135
		// minutes gives hours 2 and minutes 15 through Floor_HoursMinutes.
		var min = Math.Max(0, (int)(now - since).TotalMinutes);
		ElapsedText = min < 60
			? string.Format(Strings.Floor_Minutes, min)
			: string.Format(Strings.Floor_HoursMinutes, min / 60, min % 60);
		if (ElapsedMinutes == min) return; // arc geometrisi değişmez; gereksiz re-render yok
		// ElapsedMinutes is null after a reset, so the first tick after seating always builds the
		// ring.
		ElapsedMinutes = min;
		RingLate = SureHalkasi.IsLate(min, 90);
		RingArc = SureHalkasi.Arc(SureHalkasi.Progress(min, 90));
		RingValue = SureHalkasi.Value(min);
		RingUnit = SureHalkasi.Unit(min);
	}

	public bool HasRequest => RequestCount > 0;

	public bool IsOrderRequest => RequestKind == QrTableRequestKind.Order;

	/// <summary>
	/// Shows the kind's badge, plus "+N" for the extra requests: a count of 3 gives "+2". With no
	/// kind it is null even if the count is above zero.
	/// </summary>
	public string? RequestBadgeText => RequestKind is { } k
		? RequestCount > 1
			? $"{QrRequestTexts.Badge(k)} +{RequestCount - 1}"
			: QrRequestTexts.Badge(k)
		: null;
}
