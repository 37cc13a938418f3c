namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Kanal adaptörü yetenek matrisi.
/// </summary>
public sealed record ChannelCapabilities
{
    /// <summary>Sipariş alma modeli.</summary>
    public required OrderIntakeMode IntakeMode { get; init; }

    /// <summary>
    /// Kanal sözleşmesi yayımlı/entegre edilmiş mi?
    /// </summary>
    public required bool ContractAvailable { get; init; }

    /// <summary>
    /// Sağlayıcı yeni entegratörlere açık mı?
    /// </summary>
    public bool AcceptingNewIntegrators { get; init; } = true;
    /// <summary>
    /// These flags default to false; an adapter must opt in to each capability.
    /// </summary>
    public bool SupportsMenuPush { get; init; }
    public bool SupportsItemAvailability { get; init; }
    public bool SupportsStoreStatus { get; init; }
    public bool SupportsPreparingStatus { get; init; }

    /// <summary>
    /// Durum yazımları arası en düşük bekleme.
    /// </summary>
    public TimeSpan MinIntervalBetweenStatusUpdates { get; init; } = TimeSpan.Zero;

    /// <summary>Kanalın yoklama aralığı.</summary>
    public TimeSpan? PollingInterval { get; init; }

    /// <summary>
    /// Sağlayıcının kabul için tanıdığı süre.
    /// </summary>
    public TimeSpan? AcceptanceSla { get; init; }

    /// <summary>Serbest metin notu.</summary>
    public string? Notes { get; init; }
}
