namespace Galvotec.Pos.Contracts.Insights;

/// <summary>Teslimat hattının sağlık durumu ve bekleyen giden kutusu sayısı.</summary>
public sealed record InsightsDeliveryHealth
{
    /// <summary>
    /// Defaults to NotConfigured, so a snapshot that never fills delivery health does not report a
    /// healthy or failing pipeline.
    /// </summary>
    public InsightsHealthStatus Status { get; init; } = InsightsHealthStatus.NotConfigured;

    public int PendingOutbox { get; init; }
}
