using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Radni dan: računa se iz podešavanja restorana i lokalnog vremena.
/// </summary>
public sealed class BusinessClock
{
    private const string ClosedDaysKey = "last-closed-day";
    private readonly TimeProvider _time;
    private readonly IMemoryCache _cache;
    private readonly SettingsCache _settings;

    public BusinessClock(TimeProvider time, IMemoryCache cache, SettingsCache settings)
    {
        _time = time;
        _cache = cache;
        _settings = settings;
    }

    public DateTimeOffset Now => _time.GetLocalNow();

    // The clock's own time source, for callers that take their instants from the business clock.
    public DateTimeOffset GetUtcNow() => _time.GetUtcNow();
    public DateTimeOffset GetLocalNow() => _time.GetLocalNow();
    public TimeZoneInfo LocalTimeZone => _time.LocalTimeZone;

    public async Task<DateOnly> GetBusinessDateAsync(PosDbContext db, CancellationToken ct)
    {
        var s = await _settings.GetAsync(db, ct);
        var byStartHour = s.BusinessDateFor(Now);
        var lastClosed = await GetLastClosedAsync(db, ct);
        return Resolve(byStartHour, lastClosed);
    }

    // Dan se otvara ručno (nema automatske baze po vremenu), pa bazni dan = tekući dan
    // po času; lastClosed ne utiče na rezultat.
    public static DateOnly Resolve(DateOnly byStartHour, DateOnly? lastClosed) =>
        byStartHour;

    /// <summary>
    /// Bazni dan za proizvoljan trenutak (npr. placedAt porudžbine), preračunat u lokalnu
    /// vremensku zonu.
    /// </summary>
    public async Task<Func<DateTimeOffset, DateOnly>> BusinessDateAtAsync(PosDbContext db, CancellationToken ct)
    {
        var settings = await _settings.GetAsync(db, ct);
        var zone = _time.LocalTimeZone;
        // The settings are captured once, so every call to the returned function uses the same
        // snapshot. Converting to the local zone first makes a UTC placedAt fall on the correct
        // local day.
        return at => settings.BusinessDateFor(TimeZoneInfo.ConvertTime(at, zone));
    }

    // Datum poslednjeg upisanog radnog dana, keširan 5 min; InvalidateClosedDays ga
    // izbacuje iz cache-a.
    public async Task<DateOnly?> GetLastClosedAsync(PosDbContext db, CancellationToken ct)
    {
        // A cached null means no business day is recorded; it counts as a hit and does not query
        // again.
        if (_cache.TryGetValue(ClosedDaysKey, out DateOnly? cached))
            return cached;

        // Only the newest date is read; null when the table is empty.
        var last = await db.BusinessDays.AsNoTracking()
            .OrderByDescending(b => b.Date).Select(b => (DateOnly?)b.Date).FirstOrDefaultAsync(ct);

        // New business days stay unseen for up to 5 minutes unless InvalidateClosedDays is called.
        _cache.Set(ClosedDaysKey, last, TimeSpan.FromMinutes(5));
        return last;
    }

    public void InvalidateClosedDays() => _cache.Remove(ClosedDaysKey);
}
