/*
 * Delay doubles from BaseDelay with each attempt, capped at MaxDelay, then shifts randomly by up
 * to JitterRatio either way.
 */
namespace Galvotec.Pos.Delivery.Reliability;

/// <summary>Exponential backoff with jitter for outbound command retries.</summary>
public sealed record RetryPolicy
{
    public static RetryPolicy Default { get; } = new();

    public int MaxAttempts { get; init; } = 8;

    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromMinutes(5);

    public double JitterRatio { get; init; } = 0.2;

    public TimeSpan GetDelay(int attempt, Random? rng = null)
    {
        // Attempts of zero or less count as the first.
        attempt = Math.Max(1, attempt);
        // Attempt 3 gives 2s×4=8s; attempt 10 gives 1024s, capped to 300s.
        var exponential = Math.Min(
            BaseDelay.TotalMilliseconds * Math.Pow(2, Math.Min(attempt - 1, 20)),
            MaxDelay.TotalMilliseconds);
        // The factor lies in [-1,1), so 0.2 varies the delay by up to ±20%.
        var jitter = exponential * JitterRatio * ((rng ?? Random.Shared).NextDouble() * 2 - 1);
        return TimeSpan.FromMilliseconds(Math.Max(0, exponential + jitter));
    }
}
