/*
 * Decides which playlist a menu-board screen shows at a given moment and turns schedules, menus
 * and screen status into display text and layout figures. LocalTime converts an instant to a
 * Monday-based day index, a minute of the day and a date. IsLive tests one rule against that.
 * ActiveRule keeps the highest-ranked live rule, and ActivePlaylistId falls back to the schedule
 * default or the screen's own playlist. WeekGrid probes ActiveRule across a sample week to build
 * the timeline. The menu half filters categories, weighs them and splits them into columns.
 */
using System.Globalization;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.Domain;

public static class MenuBoardRules
{
    public sealed record WeekCell(string? PlaylistName, int Tone, bool IsNow, string? Note);
    public sealed record WeekRow(string Window, IReadOnlyList<WeekCell> Cells);
    public sealed record BoardItem(Guid Id, string Name, string? Description, decimal Price, bool SoldOut, string? Badge);
    public sealed record BoardCategory(Guid Id, string Name, IReadOnlyList<BoardItem> Items);

    /// <summary>
    /// Day indices are Monday-based (0 = Monday … 6 = Sunday), the same numbering LocalTime.From
    /// produces and DayShort is indexed by.
    /// </summary>
    public static readonly int[] Weekdays = [0, 1, 2, 3, 4];
    public static readonly int[] Weekend = [5, 6];
    public static readonly string[] DayShort = ["Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz"];
    public const int DayMinutes = 1440;

    /// <summary>
    /// Sorts and de-duplicates the days. Null, or seven or more distinct values, comes back as
    /// null, which callers read as "every day". An empty list stays empty, so IsLive matches no day
    /// at all.
    /// </summary>
    public static List<int>? NormalizeDays(IEnumerable<int>? days)
    {
        if (days is null) return null;
        var set = days.Distinct().Order().ToList();
        return set.Count >= 7 ? null : set;
    }

    /// <summary>
    /// A rule whose start equals its end, or that spans 0 to 1440, covers the whole day, so its
    /// minutes are never tested.
    /// </summary>
    public static bool IsAllDay(MenuBoardScheduleRule r) =>
        r.StartMinute == r.EndMinute || (r.StartMinute == 0 && r.EndMinute == DayMinutes);

    /// <summary>Pure liveness check.</summary>
    public static bool IsLive(MenuBoardScheduleRule r, LocalTime at)
    {
        // Spillover marks the early-morning tail of an overnight window. That tail belongs to the
        // previous day's rule, so both the weekday and the date checks step back one day. Example:
        // a Friday-only 22:00–02:00 rule is live at Saturday 01:00 (minute 60 < end 120).
        var spillover = false;
        if (!IsAllDay(r))
        {
            if (r.StartMinute < r.EndMinute)
            {
                // Same-day window: the start is inclusive and the end exclusive.
                if (at.Minute < r.StartMinute || at.Minute >= r.EndMinute) return false;
            }
            else
            {
                // overnight window: alive before the end or after the start
                if (at.Minute < r.StartMinute && at.Minute >= r.EndMinute) return false;
                spillover = at.Minute < r.EndMinute;
            }
        }

        // Adding 6 mod 7 steps back one day and wraps Monday (0) to Sunday (6).
        var dow = spillover ? (at.Day + 6) % 7 : at.Day;
        var days = NormalizeDays(r.Days);
        if (days is not null && !days.Contains(dow)) return false;
        var date = spillover ? at.Date.AddDays(-1) : at.Date;
        // From and To are inclusive date bounds, compared against the day the window started.
        if (r.From is { } from && date < from) return false;
        if (r.To is { } to && date > to) return false;
        return true;
    }

    /// <summary>
    /// The visible rule: the most specific live one wins, and among equally
    /// specific rules the earlier one in the list wins.
    /// </summary>
    public static MenuBoardScheduleRule? ActiveRule(MenuBoardScheduleDto schedule, LocalTime at)
    {
        if (schedule is null) return null;
        MenuBoardScheduleRule? best = null;
        foreach (var r in schedule.Rules)
        {
            if (!IsLive(r, at)) continue;
            // The strict ">" keeps the first rule of a given rank, so a later rule replaces it
            // only if its kind ranks higher (see Rank).
            if (best is null || Rank(r.Kind) > Rank(best.Kind)) best = r;
        }
        return best;
    }

    public static Guid? ActivePlaylistId(MenuBoardScreenDto screen, IEnumerable<MenuBoardScheduleDto> schedules, LocalTime at)
    {
        // A screen with no schedule, or whose schedule id is not among the given schedules, shows
        // its own PlaylistId. A schedule with no live rule shows its DefaultPlaylistId.
        var scheduleId = screen.ScheduleId;
        var s = scheduleId is Guid sid ? schedules.FirstOrDefault(j => j.Id == sid) : null;
        if (s is null) return screen.PlaylistId;
        var rule = ActiveRule(s, at);
        return rule is null ? s.DefaultPlaylistId : rule.PlaylistId;
    }

    /// <summary>
    /// Exactly 1440 prints as 24:00. Every other value is wrapped into 0–1439 first, so -30 gives
    /// "23:30" and 1500 gives "01:00".
    /// </summary>
    public static string Hhmm(int minute, char sep = ':') =>
        minute == DayMinutes ? $"24{sep}00"
            : $"{(minute % DayMinutes + DayMinutes) % DayMinutes / 60:00}{sep}{(minute % DayMinutes + DayMinutes) % DayMinutes % 60:00}";

    /// <summary>
    /// Accepts the day-parts rule editor format: 08:30, 8.30, 830, 1830, 23, 24:00.
    /// Lenient by design; returns null when the text is not a wall-clock time.
    /// </summary>
    public static int? ParseHhmm(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var raw = text.Trim().Replace('.', ':');
        // Without a separator, one or two digits are read as whole hours ("23" → "23:00"). Longer
        // input takes its last two digits as minutes ("830" → "8:30" → 510, "1830" → 1110).
        if (!raw.Contains(':')) raw = raw.Length <= 2 ? $"{raw}:00" : raw.Insert(raw.Length - 2, ":");
        var parts = raw.Split(':');
        // NumberStyles.None rejects signs and inner spaces, so "-1:00" and "8: 30" are refused.
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m)) return null;
        // 24:00 is accepted only with zero minutes, and it maps to DayMinutes so it can serve as
        // an end-of-day bound.
        if (h == 24 && m == 0) return DayMinutes;
        if (h is < 0 or >= 24 || m is < 0 or >= 60) return null;
        return h * 60 + m;
    }

    public static string Summary(MenuBoardScheduleRule r)
    {
        var days = NormalizeDays(r.Days);
        string dayText;
        if (days is null) dayText = "Her gün";
        else if (days.SequenceEqual(Weekdays)) dayText = "Hafta içi";
        else if (days.SequenceEqual(Weekend)) dayText = "Hafta sonu";
        else
        {
            var parts = new List<string>();
            // Collapses runs of three or more consecutive days into a range, while shorter runs
            // stay listed. Example: [0,1,2,4] gives "Pzt–Çar, Cum" and [0,1] gives "Pzt, Sal".
            for (var i = 0; i < days.Count;)
            {
                var j = i;
                while (j + 1 < days.Count && days[j + 1] == days[j] + 1) j++;
                if (j - i >= 2) parts.Add($"{DayShort[days[i]]}–{DayShort[days[j]]}");
                else for (var k = i; k <= j; k++) parts.Add(DayShort[days[k]]);
                i = j + 1;
            }
            dayText = string.Join(", ", parts);
        }

        var window = IsAllDay(r) ? "Gün boyu" : $"{Hhmm(r.StartMinute)}–{Hhmm(r.EndMinute)}";
        // The date scope appears only for non-weekly rules with a From date. It shows a range when
        // From and To differ, otherwise the single date.
        var scope = r.Kind != ScheduleRuleKind.Weekly && r.From is not null
            ? (r.From != r.To ? $", {r.From}–{r.To}" : $", {r.From}")
            : "";

        if (r.Kind != ScheduleRuleKind.Weekly)
            return (r.Kind == ScheduleRuleKind.DateRange ? "Tarih aralığı" : "Gün tipi") + scope + ", " + window;
        return dayText + ", " + window;
    }

    /// <summary>
    /// The weekly timeline: one row per day-part window, one cell per weekday,
    /// colored by the playlist that day shows and flagged where it is live right now.
    /// </summary>
    public static IReadOnlyList<WeekRow> WeekGrid(MenuBoardScheduleDto schedule, IReadOnlyDictionary<Guid, string> playlistNames, DateTimeOffset now, int utcOffsetMinutes = 180)
    {
        // The utcOffsetMinutes default of 180 places local time three hours ahead of UTC.
        var at = LocalTime.From(now, utcOffsetMinutes);
        // Subtracting the day index gives the date of this week's Monday, so each column probes a
        // real date for DateRange and SpecialDay rules.
        var monday = at.Date.AddDays(-at.Day);
        var windows = schedule.Rules.Where(r => r.Kind == ScheduleRuleKind.Weekly)
            .Select(r => (r.StartMinute, r.EndMinute)).Distinct().OrderBy(w => w.StartMinute).ThenBy(w => w.EndMinute).ToList();
        // With no weekly rules, a single all-day row (0,0) still shows what each day falls back
        // to.
        if (windows.Count == 0) windows.Add((0, 0));

        var tones = new Dictionary<Guid, int>();
        // Tones are handed out in first-seen order and cycle through 0–3. Every rule's playlist is
        // seeded first so colors match across rows. A default playlist that no rule uses gets the
        // next tone when a cell first needs it.
        int Tone(Guid id) => tones.TryGetValue(id, out var t) ? t : tones[id] = tones.Count % 4;
        foreach (var r in schedule.Rules) Tone(r.PlaylistId);

        var rows = new List<WeekRow>();
        foreach (var (start, end) in windows)
        {
            var cells = new List<WeekCell>();
            for (var day = 0; day < 7; day++)
            {
                // The probe is noon for all-day windows, the midpoint for same-day windows and the
                // start for overnight ones. Example: 22:00–02:00 samples 1320, 1320 and 119, the
                // last minute before the end.
                var point = start == end ? 720 : start < end ? (start + end) / 2 : start;
                int[] samples = start == end ? [point] : [start, point, (end - 1 + DayMinutes) % DayMinutes];
                var candidates = samples.Select(m => ActiveRule(schedule, new LocalTime(day, m, monday.AddDays(day)))).ToList();
                // A date-specific rule caught at any sample takes the cell. Otherwise the cell
                // uses the middle sample's result, or the only sample for all-day rows.
                var spec = candidates.FirstOrDefault(r => r is not null && r.Kind != ScheduleRuleKind.Weekly) ?? candidates[samples.Length > 1 ? 1 : 0];
                var playlist = spec?.PlaylistId ?? schedule.DefaultPlaylistId;
                // Only today's column can be "now", and only while the current minute is inside
                // this row's window, wrapping past midnight for overnight windows.
                var isNow = day == at.Day && (start == end || (start < end ? at.Minute >= start && at.Minute < end : at.Minute >= start || at.Minute < end));
                // A date-specific rule shows its label, or "Özel" when it has none. A weekly rule
                // from a different window shows its own hours. A matching weekly rule gets no
                // note.
                var note = spec is not null && spec.Kind != ScheduleRuleKind.Weekly
                    ? spec.Label ?? "Özel"
                    : spec is not null && (spec.StartMinute != start || spec.EndMinute != end)
                        ? $"{Hhmm(spec.StartMinute)}–{Hhmm(spec.EndMinute)}"
                        : null;
                // A playlist missing from playlistNames leaves the name null, and a cell with no
                // playlist at all gets tone -1.
                cells.Add(new WeekCell(playlist is Guid id && playlistNames.TryGetValue(id, out var n) ? n : null, playlist is Guid p ? Tone(p) : -1, isNow, note));
            }
            rows.Add(new WeekRow(start == end ? "Gün boyu" : $"{Hhmm(start, '.')}–{Hhmm(end, '.')}", cells));
        }
        return rows;
    }

    // ---------------------------------------------------------- menu render

    /// <summary>
    /// The categories a screen shows, in order: the chosen ones in their own
    /// order (vanished ones drop out), otherwise the whole menu. Sold-out items
    /// follow the screen's policy. Empty categories never render.
    /// </summary>
    public static IReadOnlyList<BoardCategory> VisibleCategories(
        MenuIndex? menu,
        IReadOnlyList<Guid> categoryIds,
        SoldOutDisplay soldOut,
        Func<Guid, bool> isSoldOut)
    {
        // Chosen ids keep their given order. Ids with no matching category drop out through
        // OfType, and a repeated id renders that category again. With no ids, every menu category
        // renders.
        if (menu is null) return [];
        var cats = categoryIds.Count > 0
            ? categoryIds.Select(id => menu.Categories.FirstOrDefault(c => c.Id == id)).OfType<CategoryDto>().ToList()
            : menu.Categories.ToList();
        return cats
            .Select(c => new BoardCategory(c.Id, c.Name, menu.ProductsOf(c.Id)
                .Select(p => new BoardItem(p.Id, p.Name, Short(p.Description), p.Price, isSoldOut(p.Id), null))
                .Where(i => soldOut == SoldOutDisplay.Strike || !i.SoldOut)
                .ToList()))
            .Where(c => c.Items.Count > 0)
            .ToList();
    }

    /// <summary>Trims a description to at most 90 characters.</summary>
    public static string? Short(string? d)
    {
        if (string.IsNullOrWhiteSpace(d)) return null;
        d = d.Trim();
        // Cuts to 89 characters plus the ellipsis, so the result is at most 90 characters, or
        // fewer after TrimEnd.
        return d.Length <= 90 ? d : d[..89].TrimEnd() + "…";
    }

    /// <summary>
    /// A category's share of a column, in item-equivalent units: the header
    /// counts 1.6, a plain item 1 and a described item 1.45.
    /// </summary>
    public static double RowWeight(BoardCategory c) => 1.6 + c.Items.Sum(i => i.Description is null ? 1.0 : 1.45);

    /// <summary>
    /// Split categories into up to n columns of roughly even weight, in
    /// order. Greedy, not optimal.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<BoardCategory>> Balance(IReadOnlyList<BoardCategory> cats, int n)
    {
        // With one column or at most one category, everything goes into a single column, even an
        // empty list.
        if (n <= 1 || cats.Count <= 1) return [cats];
        // Example: four categories of weight 5 and n = 2 give a target of 10. The third category
        // opens column two because 10 + 2.5 > 10, which yields two columns of two.
        var target = cats.Sum(RowWeight) / n;
        var cols = new List<List<BoardCategory>> { new() };
        double acc = 0;
        for (var i = 0; i < cats.Count; i++)
        {
            var w = RowWeight(cats[i]);
            var rest = cats.Count - i;
            var colsLeft = n - cols.Count;
            // A new column opens only when the current one is non-empty and columns remain. The
            // trigger is either adding half this category overshooting the target or the remaining
            // categories being no more than the remaining columns, which leaves one per column.
            // Fewer than n columns can result.
            if (cols[^1].Count > 0 && colsLeft > 0 && (acc + w / 2 > target || rest <= colsLeft))
            {
                cols.Add([]);
                acc = 0;
            }
            cols[^1].Add(cats[i]);
            acc += w;
        }
        return cols;
    }

    /// <summary>
    /// How many list columns a screen uses: in portrait up to three or four
    /// across, in landscape one or two depending on the menu's weight.
    /// </summary>
    public static int ListColumns(IReadOnlyList<BoardCategory> cats, ScreenOrientation o, bool hero) =>
        o == ScreenOrientation.Portrait
            ? Math.Max(1, Math.Min(cats.Count, hero ? 3 : 4))
            : cats.Sum(RowWeight) <= (hero ? 15 : 21) || cats.Count <= 1 ? 1 : 2;

    /// <summary>The grid shape: 2 rows by 4 columns, or 4 by 2 in portrait.</summary>
    public static (int Rowspan, int Colspan) GridShape(ScreenOrientation o) =>
        o == ScreenOrientation.Portrait ? (4, 2) : (2, 4);

    /// <summary>"150 ₺" — whole numbers bare, kuruş kept the way a menu board writes it.</summary>
    public static string Price(decimal value) =>
        value.ToString(value == decimal.Truncate(value) ? "0" : "0.##", Money.Turkish) + " ₺";

    /// <summary>
    /// The offline age is at least one minute. It reads in minutes below 60, in hours from 60, and
    /// in whole days from 2880 minutes (48 h). Example: 90 gives "1 sa önce" and 3000 gives "2
    /// gündür".
    /// </summary>
    public static string StatusText(MenuBoardScreenDto s, DateTimeOffset serverNow)
    {
        if (s.LastSeenAt is null) return "Henüz bağlanmadı";
        if (!s.Online)
        {
            var min = Math.Max(1, (int)(serverNow - s.LastSeenAt.Value).TotalMinutes);
            var age = min >= 60 ? min >= 2880 ? $"{min / 1440} gündür" : $"{min / 60} sa önce" : $"{min} dk önce";
            return $"● Çevrimdışı · {age}";
        }
        if (!s.UpToDate) return "● Eski sürüm — yenilenmeli";
        return s.NowPlaying is { Length: > 0 } p ? $"● Yayında — {p}" : "● Çevrimiçi";
    }

    /// <summary>
    /// 0 means online and current, 1 means offline, and 2 means never seen or outdated. Never-seen
    /// is checked before Online.
    /// </summary>
    public static int StatusTone(MenuBoardScreenDto s)
    {
        if (s.LastSeenAt is null) return 2;
        if (s.Online) return !s.UpToDate ? 2 : 0;
        return 1;
    }

    /// <summary>The orientation label for a screen and its rotation.</summary>
    public static string OrientationText(ScreenOrientation o, int rotation) => o == ScreenOrientation.Portrait
        ? "Dikey"
        : rotation switch
        {
            270 => "Yatay (ters)",
            90 => "Yatay (başparmak aşağı)",
            _ => "Yatay",
        };

    /// <summary>
    /// A screen that was never seen is measured from PairedAt. The six-hour threshold is inclusive.
    /// </summary>
    public static bool IsLongOffline(MenuBoardScreenDto s, DateTimeOffset now) =>
        !s.Online && now - (s.LastSeenAt ?? s.PairedAt) >= TimeSpan.FromHours(6);

    /// <summary>"6 saattir bağlanmadı: …" when any screen has been out that long.</summary>
    public static string? LongOfflineWarning(IReadOnlyList<MenuBoardScreenDto> screens, DateTimeOffset now)
    {
        // Names at most three screens and counts the rest. Five screens down give "A, B, C +2".
        var down = screens.Where(s => IsLongOffline(s, now)).ToList();
        if (down.Count == 0) return null;
        var names = string.Join(", ", down.Take(3).Select(s => s.Name));
        return $"{names}{(down.Count > 3 ? $" +{down.Count - 3}" : "")} 6 saattir bağlanmadı — ekranda 'Bu cihaz devre dışı' yazıyor olabilir. Paketi sıfırlayıp yenisini kurun.";
    }

    /// <summary>
    /// Day is Monday-based (0–6), Minute runs 0–1439 and Date is the local calendar date.
    /// </summary>
    public readonly record struct LocalTime(int Day, int Minute, DateOnly Date)
    {
        public static LocalTime From(DateTimeOffset now, int utcOffsetMinutes = 180)
        {
            var shifted = now.ToUniversalTime().AddMinutes(utcOffsetMinutes);
            // DayOfWeek counts Sunday as 0, so adding 6 mod 7 makes Monday 0 and Sunday 6.
            return new LocalTime(((int)shifted.DayOfWeek + 6) % 7, shifted.Hour * 60 + shifted.Minute, DateOnly.FromDateTime(shifted.DateTime));
        }
    }

    /// <summary>
    /// Date ranges outrank special days, which outrank weekly and any other kind.
    /// </summary>
    private static int Rank(ScheduleRuleKind k) => k switch { ScheduleRuleKind.DateRange => 3, ScheduleRuleKind.SpecialDay => 2, _ => 1 };
}
