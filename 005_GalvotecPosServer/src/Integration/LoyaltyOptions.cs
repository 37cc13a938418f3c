namespace Galvotec.Pos.Server.Integration;

/// <summary>
/// The loyalty cloud's settings, bound from the "Loyalty" section; the saved connection record
/// (LoyaltyConnectionStore) overrides Enabled. The API key is read through
/// <see cref="IntegrationSecrets"/>; the value here is only its configured fallback.
/// </summary>
public sealed class LoyaltyOptions
{
    public bool Enabled { get; set; }

    /// <summary>The loyalty cloud's base address.</summary>
    public string CloudBaseUrl { get; set; } = string.Empty;

    public string? ApiKey { get; set; }
    public int TimeoutSeconds { get; set; } = 15;

    /// <summary>Extra tries after the first for retryable calls.</summary>
    public int MaxRetries { get; set; } = 2;
    public int RetryBaseDelayMs { get; set; } = 500;
}
