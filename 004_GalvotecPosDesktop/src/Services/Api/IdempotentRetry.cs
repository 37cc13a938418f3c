namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Ağ retry katmanı: Yalnız TRANSITORY ağ hataları (bağlantı düşmesi/timeout) tekrar denenir.
/// TÜM tekrarlar aynı <see cref="IdempotencyToken"/>'i taşır; böylece backend tek mutation uygular.
/// </summary>
public static class IdempotentRetry
{
    /// <summary>Tekrarlar arasındaki bekleme dizisi; eleman sayısı azami tekrar sayısıdır.</summary>
    internal static IReadOnlyList<TimeSpan> Delays { get; set; } = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];
    public static int MaxRetries => Delays.Count;

    public static bool IsTransient(Exception ex)
        => ex is HttpRequestException or TimeoutException;

    public static async Task<T> RunAsync<T>(
        IdempotencyToken token,
        Func<IdempotencyToken, Task<T>> operation,
        Action<int, int>? onRetrying = null,
        CancellationToken ct = default)
    {
        // A single snapshot, so replacing Delays partway through does not change this run's limit.
        var delays = Delays;
        var attempt = 0;
        while (true)
        {
            // Counted before each call, so one success followed by two retries reports three
            // attempts.
            token.RegisterAttempt();
            try
            {
                return await operation(token);
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < delays.Count && !ct.IsCancellationRequested)
            {
                onRetrying?.Invoke(attempt + 1, delays.Count);
                // A zero delay retries immediately; cancelling during the wait throws instead of
                // retrying.
                if (delays[attempt] > TimeSpan.Zero) await Task.Delay(delays[attempt], ct);
            }
            attempt++;
        }
    }
}
