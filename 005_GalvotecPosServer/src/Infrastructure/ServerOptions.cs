namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Bound from the "Security" configuration section; each default below applies when its key is
/// absent.
/// </summary>
public sealed class SecurityOptions
{
    public const string Section = "Security";
    /// <summary>Lifetime of the standard tokens.</summary>
    public double TokenLifetimeHours { get; set; } = 12;
    /// <summary>Lifetime of handheld tokens.</summary>
    public double HandheldTokenLifetimeHours { get; set; } = 4;
    /// <summary>Lifetime of kitchen device tokens.</summary>
    public double KitchenDeviceTokenLifetimeHours { get; set; } = 12;
    /// <summary>
    /// Empty by default, with no entries added here.
    /// </summary>
    public List<string> AllowedNetworks { get; set; } = new();
    public HttpsOptions Https { get; set; } = new();
    public RateLimitOptions RateLimit { get; set; } = new();
    /// <summary>POST body cap.</summary>
    public long MaxRequestBodyBytes { get; set; } = 1 * 1024 * 1024;
    /// <summary>How long an issued bill stays silently reprintable.</summary>
    public int BillReprintIntervalSeconds { get; set; } = 30;
}

public sealed class HttpsOptions
{
    /// <summary>
    /// Off by default, so Port, LoopbackHttpPort and BindAddress are carried but not needed while
    /// HTTPS stays disabled.
    /// </summary>
    public bool Enabled { get; set; }
    public int Port { get; set; } = 5150;
    /// <summary>Plain-HTTP loopback listener port while HTTPS is enabled.</summary>
    public int LoopbackHttpPort { get; set; } = 5149;
    /// <summary>IP to bind.</summary>
    public string BindAddress { get; set; }
}

public sealed class RateLimitOptions
{
    /// <summary>
    /// Requests per minute; the auth budget is kept far below the general one.
    /// </summary>
    public int GeneralPerMinute { get; set; } = 1200;
    public int AuthPerMinute { get; set; } = 30;
}
