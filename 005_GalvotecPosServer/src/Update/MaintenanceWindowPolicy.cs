using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Güncellemenin kurulabileceği pencere + engel kararı — saf, DB'siz, DI'sız.
///
/// Karar sırası:
///  1) ertelenmişse (ve hemen kurulum istenmediyse) → bekler.
///  2) açılış kurulumunda yalnız açılış engellerine bakılır.
///  3) engel varsa → bekler.
///  4) zaman penceresi (WindowStart..WindowEnd; gece yarısını aşabilir), ya da gün kapandıysa ve
///     son işlemden sonra QuietMinutesAfterEndOfDay geçtiyse, ya da hemen kurulum istendiyse → kurulur.
/// </summary>
public static class MaintenanceWindowPolicy
{
    /// <summary>
    /// Açılış kurulumunda açılış engellerine verilen sessizlik süresi (dakika).
    /// </summary>
    public const int StartupQuietMinutes = 5;

    public static WindowDecision Evaluate(
        DateTimeOffset localNow,
        UpdateSafetySnapshot snapshot,
        UpdateOptions o,
        DateTimeOffset? deferredUntil,
        bool installNow,
        bool startupInstall = false)
    {
        // Deferral only holds while in the future; installNow overrides it.
        if (deferredUntil is { } u && u > localNow && !installNow)
            return new WindowDecision(
                false, UpdateState.Deferred,
                new[] { $"Kullanıcı {u:dd.MM.yyyy HH:mm}'e ertelendi" });

        // Açılış güncellemesi: yalnız açılış engel kapısı.
        if (startupInstall)
        {
            // Startup installs check only startup blockers with a fixed 5-minute quiet time,
            // ignoring the time window.
            var blockers = snapshot.StartupBlockers(localNow, StartupQuietMinutes);
            return blockers.Count > 0
                ? new WindowDecision(false, UpdateState.WaitingConditions, blockers)
                : new WindowDecision(true, UpdateState.Installing, Array.Empty<string>());
        }

        var hard = snapshot.Blockers;
        if (hard.Count > 0)
            return new WindowDecision(false, UpdateState.WaitingConditions, hard);

        // Without any recorded activity the quiet period counts as satisfied; negative settings
        // are clamped to zero.
        var quiet = snapshot.LastActivityAt is { } last
            ? localNow - last >= TimeSpan.FromMinutes(Math.Max(0, o.QuietMinutesAfterEndOfDay))
            : true;

        var eligible = InTimeWindow(localNow.TimeOfDay, o)
                       || (o.AllowAfterEndOfDay && snapshot.DayClosed && quiet)
                       || installNow;

        if (eligible)
            return new WindowDecision(true, UpdateState.Installing, Array.Empty<string>());

        // The quiet-period message is shown only when end-of-day is allowed, the day is closed and
        // the quiet time has not passed yet.
        if (!o.AllowAfterEndOfDay || !snapshot.DayClosed || quiet)
            return new WindowDecision(
                false, UpdateState.WaitingWindow,
                new[] { $"Uygun pencere: {Describe(o)}" });

        return new WindowDecision(
            false, UpdateState.WaitingWindow,
            new[] { $"Gün sonu penceresi: son işlemden sonra {o.QuietMinutesAfterEndOfDay} dk sessizlik gerekli" });
    }

    public static bool InTimeWindow(TimeSpan time, UpdateOptions o)
    {
        // An unparsable value falls back to the 03:00–05:00 default rather than failing the
        // decision.
        var start = ParseOr(o.WindowStart, new TimeSpan(3, 0, 0));
        var end = ParseOr(o.WindowEnd, new TimeSpan(5, 0, 0));
        // When start is after end the window crosses midnight, e.g. 23:00–02:00 accepts 23:30 and
        // 01:00 but not 12:00.
        return start <= end
            ? time >= start && time < end
            : time >= start || time < end;
    }

    public static string Describe(UpdateOptions o)
        => $"{o.WindowStart}–{o.WindowEnd}" + (o.AllowAfterEndOfDay ? " veya gün sonu" : "");

    // Biçim geçersizse bilinen güvenli varsayılana düşülür.
    private static TimeSpan ParseOr(string? s, TimeSpan def)
        => TimeSpan.TryParseExact(s, "hh\\:mm", CultureInfo.InvariantCulture, out var t) ? t : def;
}
