/*
 * Wraps a delivery order DTO for display, turning its fields into formatted texts, flags and
 * action buttons. Assigning a new Dto raises change notifications for every derived property, so
 * the view refreshes them together. The elapsed time, accept-by countdown and overdue flag are
 * stored separately and change only when Tick is called with the current time.
 */
namespace Galvotec.Pos.Desktop.ViewModels;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Observable wrapper around a delivery order — the floor ticks its own timers.</summary>
public sealed partial class DeliveryOrderItem : ObservableObject
{
    public DeliveryOrderItem(DeliveryOrderDto dto)
    {
        _dto = dto;
    }

    /// <summary>
    /// Any new property computed from Dto must be listed here too, or the view keeps showing its
    /// old value after Dto is replaced.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Id), nameof(ChannelName), nameof(Code), nameof(CustomerName),
        nameof(Address), nameof(PhoneText), nameof(TotalText), nameof(PaymentText), nameof(FulfillmentText),
        nameof(StatusText), nameof(Note), nameof(Courier), nameof(UnmappedText), nameof(RelayErrorText),
        nameof(RelayRejectionText), nameof(Actions), nameof(CanReject), nameof(CanCancel),
        nameof(NeedsPayment), nameof(IsNew), nameof(IsTest), nameof(ScheduledText),
        nameof(AutoAcceptedText), nameof(CollectText), nameof(Status))]
    private DeliveryOrderDto _dto;

    [ObservableProperty]
    private string _elapsedText = string.Empty;

    [ObservableProperty]
    private string? _acceptByText;

    [ObservableProperty]
    private bool _isOverdue;

    public Guid Id => Dto.Id;

    /// <summary>Linked order id.</summary>
    public Guid OrderId => Dto.OrderId;
    public DeliveryOrderStatus Status => Dto.Status;
    public string ChannelName => DeliveryTexts.Channel(Dto.Channel);
    /// <summary>
    /// DisplayCode is preferred, and ChannelOrderId is used when it is null.
    /// </summary>
    public string Code => "#" + (Dto.DisplayCode ?? Dto.ChannelOrderId);
    public string? CustomerName => Dto.CustomerName;
    public string? Address => Dto.DeliveryAddress;
    public string? PhoneText => Dto.ContactPhone is null ? null : string.Format(Strings.Dlv_Phone, Dto.ContactPhone);
    public string TotalText => Money.Format(Dto.ChannelTotal, "TRY");
    public string PaymentText => DeliveryTexts.Payment(Dto.PaymentKind);

    /// <summary>Cash to collect on delivery.</summary>
    public string? CollectText => Dto.CollectOnDelivery > 0 && Dto.PaymentKind != DeliveryPaymentKind.Online
        ? string.Format(Strings.Dlv_Collect, Money.Format(Dto.CollectOnDelivery, "TRY"))
        : null;
    public string FulfillmentText => DeliveryTexts.Fulfillment(Dto.Fulfillment);
    public string StatusText => DeliveryTexts.Status(Dto.Status);
    public string? Note => Dto.Note;
    public string? Courier => Dto.CourierName;
    public string? UnmappedText => string.IsNullOrWhiteSpace(Dto.UnmappedItems)
        ? null
        : string.Format(Strings.Dlv_Unmapped, Dto.UnmappedItems);

    /// <summary>Last relay failure, hidden while a relay rejection is pending.</summary>
    public string? RelayErrorText => string.IsNullOrWhiteSpace(Dto.LastRelayError) || Dto.RelayRejectionPending
        ? null
        : string.Format(Strings.Dlv_RelayError, Dto.LastRelayError);

    /// <summary>
    /// Shows the status that was rejected, or the current status if none is recorded, and "-" when
    /// there is no error text.
    /// </summary>
    public string? RelayRejectionText => Dto.RelayRejectionPending
        ? string.Format(
            Strings.Dlv_RelayRejected,
            DeliveryTexts.Status(Dto.RelayRejectedStatus ?? Dto.Status),
            Dto.LastRelayError ?? "-")
        : null;

    public string? ScheduledText => Dto.IsScheduled && Dto.ScheduledFor is { } scheduled
        ? string.Format(Strings.Dlv_Scheduled, scheduled.ToLocalTime().ToString("dd.MM HH:mm", Money.Turkish))
        : null;

    public string? AutoAcceptedText => Dto.AutoAccepted ? Strings.Dlv_AutoAccepted : null;
    public bool IsTest => Dto.IsTest;
    public bool IsNew => Dto.Status == DeliveryOrderStatus.Received;
    public bool CanReject => Dto.NextStatuses.Contains(DeliveryOrderStatus.Rejected);
    /// <summary>
    /// Cancel is offered only when Reject is not, so at most one of the two shows at a time.
    /// </summary>
    public bool CanCancel => Dto.NextStatuses.Contains(DeliveryOrderStatus.Cancelled) && !CanReject;

    /// <summary>
    /// Payment is asked for only on non-online orders with a positive balance whose linked order is
    /// still open or partially paid, and only after the delivery has left Received.
    /// </summary>
    public bool NeedsPayment => Dto.PaymentKind != DeliveryPaymentKind.Online
        && Dto.OrderBalance > 0
        && Dto.OrderStatus is OrderStatus.Open or OrderStatus.PartiallyPaid
        && Dto.Status != DeliveryOrderStatus.Received;

    /// <summary>
    /// Reject and Cancel are filtered out because they have their own flags. The first remaining
    /// status becomes the primary button, so the order of NextStatuses decides which one it is. For
    /// example, [Accepted, Rejected] yields a single primary Accepted action.
    /// </summary>
    public IReadOnlyList<DeliveryActionViewModel> Actions =>
        Dto.NextStatuses
            .Where(s => s is not DeliveryOrderStatus.Rejected and not DeliveryOrderStatus.Cancelled)
            .Select((s, i) => new DeliveryActionViewModel(s, DeliveryTexts.Action(s), i == 0))
            .ToList();

    public void Tick(DateTimeOffset now)
    {
        // Minutes are truncated and clamped at zero, so 5m59s shows 5 and a ReceivedAt slightly in
        // the future shows 0.
        ElapsedText = string.Format(Strings.Floor_Minutes, Math.Max(0, (int)(now - Dto.ReceivedAt).TotalMinutes));

        if (Dto.Status == DeliveryOrderStatus.Received && Dto.AcceptBy is { } accept)
        {
            var left = accept - now;
            // Reaching the deadline exactly already counts as overdue. Otherwise the time left is
            // shown as minutes and seconds, so 90 seconds shows "1:30".
            IsOverdue = left <= TimeSpan.Zero;
            AcceptByText = IsOverdue ? Strings.Dlv_AcceptOverdue : string.Format(Strings.Dlv_AcceptBy, left.ToString(@"m\:ss", Money.Turkish));
        }
        else
        {
            // Past Received, or without an AcceptBy deadline, the countdown and overdue flag are
            // cleared.
            AcceptByText = null;
            IsOverdue = false;
        }
    }
}
