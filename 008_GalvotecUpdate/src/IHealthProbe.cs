namespace Galvotec.Update;

/// <summary>Sunucu ayağa kalktı mı (geri alma ya da kurulum sonrası).</summary>
public interface IHealthProbe
{
    Task<HealthProbeResult> CheckAsync(string expectedVersion, TimeSpan timeout, CancellationToken ct);
}

public sealed record HealthProbeResult(bool Healthy, string Detail);
