namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Stan capability serwera — co serwer deklaruje od versionu bazowego.
/// </summary>
public sealed class ServerFeatures
{
    public const string V1014 = "1.0.14";
    public const string V1019 = "1.0.19";

    /// <summary>
    /// After 10 minutes without Observe, the version counts as unknown, and Supports then returns
    /// true again.
    /// </summary>
    public static readonly TimeSpan KnownVersionLifetime = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _time;
    private readonly object _gate;

    private Version? _version;
    private DateTimeOffset _observedAt;

    public ServerFeatures(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _gate = new object();
    }

    /// <summary>
    /// ToString(3) would throw if Build were undefined. Parse always sets Build to at least 0, e.g.
    /// "1.0" is stored as 1.0.0.
    /// </summary>
    public string? Version
    {
        get
        {
            lock (_gate)
                return _version?.ToString(3);
        }
    }

    /// <summary>
    /// Spamiętuje version serwera (niesparsowalne lub puste ignoruje).
    /// </summary>
    public void Observe(string? serverVersion)
    {
        var parsed = Parse(serverVersion);
        if (parsed is null)
            return;

        // An unparsable value returns early, so the previous version and its timestamp stay in
        // place.
        lock (_gate)
        {
            _version = parsed;
            _observedAt = _time.GetUtcNow();
        }
    }

    /// <summary>
    /// Gubi zapamiętany version.
    /// </summary>
    public void Invalidate()
    {
        lock (_gate)
            _version = null;
    }

    /// <summary>
    /// Czy serwer zadeklarował version capability'ów.
    /// </summary>
    public bool IsKnown => Known() is not null;

    /// <summary>
    /// Czy serwer co najmniej w tym versionie (nieznany version traktowany jako obsługujący).
    /// </summary>
    public bool Supports(string minVersion)
    {
        // An unknown or expired version, or an unparsable minVersion, all count as supported.
        var known = Known();
        if (known is null)
            return true;

        var min = Parse(minVersion);
        return min is null || known >= min;
    }

    private Version? Known()
    {
        lock (_gate)
            return _version is null || _time.GetUtcNow() - _observedAt > KnownVersionLifetime
                ? null
                : _version;
    }

    internal static Version? Parse(string? version)
    {
        var core = (version ?? string.Empty).Trim().Split('-', '+', ' ')[0];

        return System.Version.TryParse(core.Contains('.') ? core : core + ".0", out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
            : null;
    }
}
