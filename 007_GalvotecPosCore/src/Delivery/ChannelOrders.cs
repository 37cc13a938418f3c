/*
 * Holds an order received from a delivery channel, with its status changes, courier assignment and
 * relay error tracking, and the mapping that ties a channel item to a POS product or option.
 * ChannelOrder starts in the Received status with UpdatedAt set to the receive time. Every mutator
 * after that stamps UpdatedAt with the time the caller passes in. A relay rejection is recorded by
 * MarkRelayRejected and cleared by AcknowledgeRelayRejection, which reports whether anything was
 * pending. ChannelMenuMapping runs all its validation in Update, so creating and editing a mapping
 * follow the same rules.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Delivery;

/// <summary>Bir kanaldan gelen siparişin kaydı ve durum yaşam döngüsü.</summary>
public sealed class ChannelOrder : Entity
{
    /// <summary>
    /// Gives the non-nullable strings a non-null value when an instance is created without the
    /// public constructor's arguments.
    /// </summary>
    private ChannelOrder()
    {
        ChannelOrderId = string.Empty;
        ChannelStoreId = string.Empty;
        CustomerName = string.Empty;
    }

    public ChannelOrder(
        Guid relayOrderId,
        Guid orderId,
        DeliveryChannel channel,
        string channelOrderId,
        string channelStoreId,
        string? displayCode,
        ChannelFulfillment fulfillment,
        ChannelPaymentKind paymentKind,
        decimal channelTotal,
        decimal collectOnDelivery,
        string? customerName,
        string? contactPhone,
        DateTimeOffset placedAt,
        DateTimeOffset receivedAt,
        DateTimeOffset? acceptBy,
        DateTimeOffset? estimatedDeliveryAt,
        bool isTest,
        bool isScheduled,
        DateTimeOffset? scheduledFor,
        string? unmappedItems)
    {
        RelayOrderId = relayOrderId;
        OrderId = orderId;
        Channel = channel;
        ChannelOrderId = RequireText(channelOrderId, "validation_failed", 100);
        ChannelStoreId = RequireText(channelStoreId, "validation_failed", 100);
        DisplayCode = OptionalText(displayCode, 30);
        Fulfillment = fulfillment;
        PaymentKind = paymentKind;
        // Both amounts are stored after MoneyMath.Round, so later reads see the rounded values and
        // not the raw input.
        ChannelTotal = MoneyMath.Round(channelTotal);
        CollectOnDelivery = MoneyMath.Round(collectOnDelivery);
        // When OptionalText yields null for the customer name, "-" is stored instead, so
        // CustomerName is never null.
        CustomerName = OptionalText(customerName, 100) ?? "-";
        ContactPhone = OptionalText(contactPhone, 30);
        PlacedAt = placedAt;
        ReceivedAt = receivedAt;
        AcceptBy = acceptBy;
        EstimatedDeliveryAt = estimatedDeliveryAt;
        IsTest = isTest;
        IsScheduled = isScheduled;
        ScheduledFor = scheduledFor;
        UnmappedItems = OptionalText(unmappedItems, 1000);
        // Every new order starts in Received, and UpdatedAt begins at the receive time, not at
        // PlacedAt.
        Status = ChannelOrderStatus.Received;
        UpdatedAt = receivedAt;
    }

    public Guid RelayOrderId { get; private set; }
    public Guid OrderId { get; private set; }
    public DeliveryChannel Channel { get; private set; }
    /// <summary>Kanalın kendi sipariş kimliği.</summary>
    public string ChannelOrderId { get; private set; }
    public string ChannelStoreId { get; private set; }
    public string? DisplayCode { get; private set; }
    public ChannelFulfillment Fulfillment { get; private set; }
    public ChannelPaymentKind PaymentKind { get; private set; }
    public decimal ChannelTotal { get; private set; }
    public decimal CollectOnDelivery { get; private set; }
    public string CustomerName { get; private set; }
    public string? ContactPhone { get; private set; }
    public DateTimeOffset PlacedAt { get; private set; }
    public DateTimeOffset ReceivedAt { get; private set; }
    public DateTimeOffset? AcceptBy { get; private set; }
    public DateTimeOffset? EstimatedDeliveryAt { get; private set; }
    public bool IsTest { get; private set; }
    public bool IsScheduled { get; private set; }
    public DateTimeOffset? ScheduledFor { get; private set; }
    public string? UnmappedItems { get; private set; }
    public ChannelOrderStatus Status { get; private set; }
    public int? PreparationMinutes { get; private set; }
    public string? CourierName { get; private set; }
    public Guid? CourierId { get; private set; }
    public bool AutoAccepted { get; private set; }
    public string? StatusNote { get; private set; }
    public string? LastRelayError { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>Aktarım reddedildiğinde onay bekleyen durum.</summary>
    public bool RelayRejectionPending { get; private set; }

    /// <summary>
    /// Holds the status the relay rejected and when that happened. AcknowledgeRelayRejection clears
    /// only the pending flag, so these two keep their values after an acknowledgement.
    /// </summary>
    public ChannelOrderStatus? RelayRejectedStatus { get; private set; }

    public DateTimeOffset? RelayRejectedAt { get; private set; }

    /// <summary>
    /// Delivered, Cancelled and UnDelivered count as terminal, and reaching one of them through
    /// SetStatus clears ContactPhone.
    /// </summary>
    public bool IsTerminal => Status is ChannelOrderStatus.Delivered
        or ChannelOrderStatus.Cancelled
        or ChannelOrderStatus.UnDelivered;

    /// <summary>Durumu yazar; ileri/geri geçiş serbesttir.</summary>
    public void SetStatus(ChannelOrderStatus status, DateTimeOffset now, string? note = null, int? preparationMinutes = null, bool autoAccepted = false)
    {
        // No transition is checked, and the note is overwritten on each call, so a call without a
        // note clears the previous one.
        Status = status;
        StatusNote = OptionalText(note, 300);
        // Only a positive value replaces PreparationMinutes. Null, zero or negative keep the
        // earlier value, e.g. 15 and then 0 leaves 15.
        if (preparationMinutes is > 0)
        {
            PreparationMinutes = preparationMinutes;
        }
        // AutoAccepted is sticky: once true, a later call with false does not reset it.
        if (autoAccepted)
        {
            AutoAccepted = true;
        }
        UpdatedAt = now;
        // The check runs on the status just written, so the phone is cleared by the call that
        // enters a terminal status.
        if (IsTerminal)
        {
            // KVKK: terminal durumda iletişim numarası silinir.
            ContactPhone = null;
        }
    }

    public void AssignCourier(string courierName, DateTimeOffset now, Guid? courierId = null)
    {
        // Replaces any earlier courier, and a null courierId also clears a previously stored id.
        CourierName = RequireText(courierName, "name_required", 60);
        CourierId = courierId;
        UpdatedAt = now;
    }

    public void SetRelayError(string error, DateTimeOffset now)
    {
        LastRelayError = OptionalText(error, 300);
        UpdatedAt = now;
    }

    public void MarkRelayRejected(ChannelOrderStatus rejectedStatus, string error, DateTimeOffset now)
    {
        // Sets the pending flag together with the rejected status, its time and the error text,
        // overwriting any earlier rejection.
        RelayRejectionPending = true;
        RelayRejectedStatus = rejectedStatus;
        RelayRejectedAt = now;
        LastRelayError = OptionalText(error, 300);
        UpdatedAt = now;
    }

    public bool AcknowledgeRelayRejection(DateTimeOffset now)
    {
        // Returns false and leaves UpdatedAt untouched when nothing is pending, so a repeated
        // acknowledgement changes nothing.
        if (!RelayRejectionPending)
        {
            return false;
        }

        RelayRejectionPending = false;
        UpdatedAt = now;
        return true;
    }
}

/// <summary>
/// Kanal ürünü → POS ürünü/seçeneği eşlemesi.
/// </summary>
public sealed class ChannelMenuMapping : Entity
{
    /// <summary>
    /// Store id used when a mapping is not bound to a single channel store.
    /// </summary>
    public const string AnyStore = "*";

    private ChannelMenuMapping()
    {
        ChannelStoreId = AnyStore;
        ChannelItemId = string.Empty;
    }

    public ChannelMenuMapping(
        DeliveryChannel channel,
        string channelStoreId,
        string channelItemId,
        ChannelMappingKind kind,
        Guid? productId,
        Guid? portionId,
        Guid? modifierId,
        string? note)
    {
        Channel = channel;
        // Channel is set only here. Update can change every other field but not the channel.
        Update(channelStoreId, channelItemId, kind, productId, portionId, modifierId, note);
    }

    public DeliveryChannel Channel { get; private set; }
    public string ChannelStoreId { get; private set; }
    public string ChannelItemId { get; private set; }
    public ChannelMappingKind Kind { get; private set; }
    public Guid? ProductId { get; private set; }
    public Guid? PortionId { get; private set; }
    public Guid? ModifierId { get; private set; }
    public string? Note { get; private set; }

    public void Update(
        string channelStoreId,
        string channelItemId,
        ChannelMappingKind kind,
        Guid? productId,
        Guid? portionId,
        Guid? modifierId,
        string? note)
    {
        // When OptionalText yields null for the store id, the mapping falls back to AnyStore.
        ChannelStoreId = OptionalText(channelStoreId, 100) ?? AnyStore;
        ChannelItemId = RequireText(channelItemId, "validation_failed", 100);
        Kind = kind;
        // A Product mapping needs a product id, and an Option mapping needs either a modifier id
        // or a product id. Any other kind passes without a check.
        switch (kind)
        {
            case ChannelMappingKind.Product when productId is null:
            case ChannelMappingKind.Option when modifierId is null && productId is null:
                // Seçenek eşlemesi seçenek ya da ürün kimliği ister.
                throw new DomainException("validation_failed");
        }

        ProductId = productId;
        // ProductId is kept for every kind, but PortionId survives only for Product and ModifierId
        // only for Option. Changing a mapping's kind therefore drops the id that no longer
        // applies.
        PortionId = kind == ChannelMappingKind.Product ? portionId : null;
        ModifierId = kind == ChannelMappingKind.Option ? modifierId : null;
        Note = OptionalText(note, 200);
    }
}
