/*
 * Writes a repair-request JSON file for the updater when a permission error is reported, and
 * starts the updater if a launcher is registered. It later moves the updater's result file into
 * the self-heal journal. `RequestAsync` is throttled by a minimum interval and guarded so only one
 * call runs at a time. `CollectResult` is a separate call that reads and then removes the result.
 */
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Services;
using System.Text.Json;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Yetki hatası görülünce Updater için izin onarımı isteği dosyası bırakır ve Updater'ı
/// başlatır; Updater'ın bıraktığı sonucu günlüğe düşürür.
/// </summary>
public sealed class PermissionRepairRequester
{
    private readonly IServiceProvider services;
    private readonly HealthPaths paths;
    private readonly SelfHealJournal journal;
    private readonly IOptions<HealthOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<PermissionRepairRequester> logger;

    /// <summary>
    /// Holds 1 while a `RequestAsync` call is inside its try block and 0 otherwise; it is changed
    /// only through `Interlocked`.
    /// </summary>
    private int running;
    private DateTimeOffset lastRequest = DateTimeOffset.MinValue;

    public PermissionRepairRequester(
        IServiceProvider services,
        HealthCounters counters,
        HealthPaths paths,
        SelfHealJournal journal,
        IOptions<HealthOptions> options,
        TimeProvider time,
        ILogger<PermissionRepairRequester> logger)
    {
        this.services = services;
        this.paths = paths;
        this.journal = journal;
        this.options = options;
        this.time = time;
        this.logger = logger;
        // Each `PermissionErrorSeen` event starts `RequestAsync` on the thread pool with no
        // cancellation; the returned task is discarded, so its outcome shows only in the journal
        // and log.
        counters.PermissionErrorSeen += () => _ = Task.Run(() => RequestAsync("POS masaüstü yetki penceresi atladı.", CancellationToken.None));
    }

    public async Task<bool> RequestAsync(string reason, CancellationToken ct)
    {
        if (!options.Value.PermissionRepairEnabled)
            return false;

        DateTimeOffset now = time.GetUtcNow();
        // With `PermissionRepairMinHours` set to 0 the window is still one hour, so a request at
        // 10:00 makes one at 10:30 return false; the initial `MinValue` lets the first request
        // through.
        if (now - lastRequest < TimeSpan.FromHours(Math.Max(1, options.Value.PermissionRepairMinHours)))
            return false;
        // Two callers can both pass the interval check; the exchange admits only the first, and
        // the other gets false.
        if (Interlocked.Exchange(ref running, 1) == 1)
            return false;

        try
        {
            // Set before writing, so a failed write also starts the throttle window.
            lastRequest = now;
            string request = JsonSerializer.Serialize(new Galvotec.Update.RepairRequest { RequestedAt = now, Reason = reason }, JsonOptions);
            bool written = false;
            // The updater state root is tried first when `UpdatePaths` is registered, then the
            // health directory, stopping at the first successful write; other exception types,
            // such as cancellation, leave through the finally.
            foreach (string target in Targets())
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await File.WriteAllTextAsync(target, request, ct);
                    written = true;
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Bu konuma yazılamadı → sonrakini dene.
                    logger.LogDebug(ex, "Onarım isteği {Target} konumuna yazılamadı.", target);
                }
            }

            // Short-circuits: the launcher is looked up only after a write succeeded, and
            // `launched` stays false when no launcher is registered.
            bool launched = written && services.GetService<Galvotec.Pos.Server.Update.IUpdaterLauncher>() is { } launcher1
                            && await launcher1.LaunchAsync(ct);

            journal.Record(
                "permission.repair",
                written ? "ok" : "uyarı",
                written ? (launched ? "Updater izin-onarımı için başlatıldı." : "Onarım isteği bırakıldı; bu pencere açık değildi.") : "Onarım isteği yazılamadı (disk/izin sorunu).");
            logger.LogWarning("İzin onarımı talebi(i): byLauncher={Launched}", launched);
            // Reports whether the request file was written, not whether the updater started.
            return written;
        }
        finally
        {
            Interlocked.Exchange(ref running, 0);
        }
    }

    /// <summary>Sonuç dosyası varsa okur, journal'a düşürür, dosyayı kaldırır.</summary>
    public void CollectResult()
    {
        if (services.GetService<Galvotec.Update.UpdatePaths>() is not { } update)
            return;

        string file = Galvotec.Update.SelfRepair.ResultFile(update);
        try
        {
            if (!File.Exists(file))
                return;
            // The file is deleted before the null check, so a file holding JSON null is removed
            // too; if parsing throws, the file stays and the next call reads it again.
            Galvotec.Update.RepairResult? result = JsonSerializer.Deserialize<Galvotec.Update.RepairResult>(File.ReadAllText(file), JsonOptions);
            File.Delete(file);
            if (result is null)
                return;
            journal.Record("permission.repairDone", result.ExitCode == 0 ? "ok" : "uyarı", result.ExitCode == 0 ? "Updater izin onarımını tamamladı." : $"Updater izin onarımı kod {result.ExitCode} ile bitti.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogDebug(ex, "İzin onarım sonucu okunamadı.");
        }
    }

    private IEnumerable<string> Targets()
    {
        if (services.GetService<Galvotec.Update.UpdatePaths>() is { } update)
            yield return Path.Combine(update.StateRoot, "repair-request.json");
        yield return Path.Combine(paths.HealthDirectory, "repair-request.json");
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for both the request and the
    /// result.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
