namespace Galvotec.Pos.Server.Integration;

/// <summary>
/// The delivery relay's settings, bound from the "Delivery" section; the saved connection record
/// (DeliveryConnectionStore) overrides Enabled and DeviceId. The device secret is read through
/// <see cref="IntegrationSecrets"/>; the value here is only its configured fallback.
/// </summary>
public sealed class DeliveryOptions
{
    public bool Enabled { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceSecret { get; set; }

    /// <summary>The relay cloud's base address.</summary>
    public string? CloudBaseUrl { get; set; }

    /// <summary>Outbox folder; empty means "delivery-outbox" under the data directory.</summary>
    public string? OutboxPath { get; set; }

    /// <summary>How often the outbox is checked for a stuck queue.</summary>
    public int StuckCheckSeconds { get; set; } = 60;

    /// <summary>How long a queue may stay without progress before it is reported as stuck.</summary>
    public double StuckAlertMinutes { get; set; } = 15;

    /// <summary>Closes the POS order when the channel reports it delivered and nothing is left to pay.</summary>
    public bool CloseOnDelivered { get; set; } = true;

    /// <summary>VAT rate (percent) of the synthetic delivery-fee and channel-adjustment lines.</summary>
    public decimal DeliveryFeeVatRate { get; set; } = 20m;

    /// <summary>VAT rate (percent) of an item the channel sends without a menu mapping, or whose product has no tax rate.</summary>
    public decimal UnmappedItemVatRate { get; set; } = 10m;
}
