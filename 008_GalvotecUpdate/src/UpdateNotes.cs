/*
 * Throttles repeated finding notes with one JSON timestamp file per key, and turns findings into
 * deferred setup-tools results. ShouldReport reads a key's marker, decides whether the interval
 * has passed, and stamps the file when it lets the caller through. WithinInterval only reads the
 * marker, Mark only writes it and Clear deletes it. ReportThrottled chains ShouldReport, Note and
 * UpdateApplier.WriteResult, so the marker is stamped before the note is written.
 */
using System.Text.Json;

namespace Galvotec.Update;

/// <summary>
/// Bulgu bildirimlerini aralıklı hale getiren damgalar ve bunları <see cref="ApplyResult"/> olarak yazan yardımcılar.
/// </summary>
public static class UpdateNotes
{
    /// <summary>
    /// Used when a caller passes no interval to ShouldReport or ReportThrottled.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(20);

    /// <summary>
    /// The key goes into the file name unchanged, so each key has one marker file; for example, key
    /// "disk" gives note-disk.json.
    /// </summary>
    private static string MarkerFile(string markerDirectory, string key) =>
        Path.Combine(markerDirectory, "note-" + key + ".json");

    /// <summary>
    /// Bu bulgu daha önce bir kez bildirildiyse <c>false</c> döner; ilk kez ya da aralığın dolması
    /// durumunda damgayı atar ve <c>true</c> döner. Ancak bu çağıranın notu yazmayı denemeye hakkı
    /// olduğunu söyler.
    /// </summary>
    public static bool ShouldReport(string markerDirectory, string key, DateTimeOffset now,
        TimeSpan? interval = null)
    {
        try
        {
            string path = MarkerFile(markerDirectory, key);
            Marker? last = JsonFile.Read<Marker>(path);
            // A marker more than five minutes ahead of now is treated as stale. With a marker at
            // 08:00 and now at 07:50, the first test fails, so the note is reported and the marker
            // rewritten. With a marker at 08:00, now at 20:00 and the 20-hour default, the marker
            // is 12 hours old and the note is suppressed.
            if (last is not null && last.At <= now + TimeSpan.FromMinutes(5)
                && now - last.At < (interval ?? DefaultInterval))
            {
                return false;
            }

            JsonFile.Write(path, new Marker(now));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
        {
        }

        // File errors on either the read or the write fall through to here, so the note is allowed
        // rather than suppressed.
        return true;
    }

    /// <summary>Son damga aralıktan daha tazeyse <c>true</c> döner.</summary>
    public static bool WithinInterval(string markerDirectory, string key, DateTimeOffset now,
        TimeSpan interval)
    {
        try
        {
            Marker? last = JsonFile.Read<Marker>(MarkerFile(markerDirectory, key));
            return last is not null && last.At <= now + TimeSpan.FromMinutes(5)
                && now - last.At < interval;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable marker counts as not recent.
            return false;
        }
    }

    /// <summary>Damgayı doğrudan atar (throttle kararını beklemeden).</summary>
    public static void Mark(string markerDirectory, string key, DateTimeOffset now)
    {
        try
        {
            JsonFile.Write(MarkerFile(markerDirectory, key), new Marker(now));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>Sorun giderilince biriken damgayı siler.</summary>
    public static void Clear(string markerDirectory, string key)
    {
        try
        {
            // File.Delete does not throw for a missing file, so clearing an unmarked key does
            // nothing.
            File.Delete(MarkerFile(markerDirectory, key));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    public static ApplyResult Note(UpdatePaths paths, string code, string detail,
        DateTimeOffset now)
    {
        // The version falls back from the recorded setup-tools version to the updater's own, then
        // to 0.0.0. From and to are the same, so the note reports no version change.
        string version = paths.InstalledVersion("setup-tools")
            ?? UpdaterSelfUpdate.InstalledVersion(paths.InstallRoot)?.ToString()
            ?? "0.0.0";
        return new ApplyResult
        {
            Component = "setup-tools",
            FromVersion = version,
            ToVersion = version,
            Outcome = "deferred",
            Code = code,
            Detail = detail,
            StartedAt = now,
            FinishedAt = now,
        };
    }

    /// <summary>
    /// Bulguyu yalnızca izin verildiyse yazar. Not yazılamazsa IO hatası yutulup loglanır.
    /// </summary>
    public static bool ReportThrottled(UpdatePaths paths, string markerDirectory, string key,
        string code, string detail, DateTimeOffset now, Action<string>? log,
        TimeSpan? interval = null)
    {
        if (!ShouldReport(markerDirectory, key, now, interval))
        {
            return false;
        }

        try
        {
            // ShouldReport has already stamped the marker by this point, so a failed write here
            // still starts a new interval.
            UpdateApplier.WriteResult(paths, Note(paths, code, detail, now));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            log?.Invoke("Bildirim yazılamadı: " + ex.Message);
            return false;
        }
    }

    private sealed record Marker(DateTimeOffset At);
}
