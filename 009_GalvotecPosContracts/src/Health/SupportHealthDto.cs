namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Destek sayfasının gösterdiği sağlık durumu: seviye, rapor, sebepler ve son gönderim bilgisi.
/// </summary>
public sealed class SupportHealthDto
{
    public HealthLevel Level { get; set; }
    /// <summary>
    /// This is never null by default, so the page can render before the first report arrives.
    /// </summary>
    public HealthReportDto Report { get; set; } = new();
    public List<HealthReason> Reasons { get; set; } = [];
    public DateTimeOffset? LastSentAt { get; set; }
    public string? LastSendError { get; set; }
}
