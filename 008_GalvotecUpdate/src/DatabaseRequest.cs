using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Galvotec.Update;

/// <summary>Yetkili veritabanı geri alma için yazılan istek.</summary>
public sealed class DatabaseRequest
{
    /// <summary>
    /// Operation holds one of these two values; this type does not check it.
    /// </summary>
    public const string Replace = "replace";
    public const string Create = "create";

    /// <summary>Sonuç dosyasıyla eşleşir; başka bir tur sonucunu almaz.</summary>
    [JsonPropertyName("id")] public Guid Id { get; set; }

    /// <summary>replace | create.</summary>
    [JsonPropertyName("operation")] public string Operation { get; set; } = "";

    /// <summary>Geri alınacak yedek dosyasının adı.</summary>
    [JsonPropertyName("backupFile")] public string BackupFile { get; set; } = "";

    /// <summary>Etkilenecek veritabanının adı.</summary>
    [JsonPropertyName("database")] public string Database { get; set; } = "";

    /// <summary>
    /// Only ExpiresAt is checked: a request whose ExpiresAt is at or before the handler clock is
    /// not run and gets an "expired" result.
    /// </summary>
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>Yetkili veritabanı geri alma sonucu.</summary>
public sealed class DatabaseRequestResult
{
    /// <summary>
    /// Must equal the request Id; the handler treats a result with any other Id as not written for
    /// this request.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    /// <summary>
    /// The handler itself writes "expired" or "failed"; any other code comes from the runner.
    /// </summary>
    [JsonPropertyName("code")] public string Code { get; set; } = "";

    [JsonPropertyName("detail")] public string? Detail { get; set; }
    [JsonPropertyName("completedAt")] public DateTimeOffset CompletedAt { get; set; }
}

/// <summary>
/// Yetkili istek, sonuç ve kilit dosyaları; hepsi güncelleyicinin durum
/// klasöründe durur.
/// </summary>
public static class DatabaseRequestFiles
{
    /// <summary>
    /// All five files sit directly in StateRoot, so one state folder holds at most one pending,
    /// claimed, cancelled request and one result at a time.
    /// </summary>
    public const string RequestFileName = "db-request.json";
    public const string ClaimedFileName = "db-request.claimed.json";
    public const string CancelledFileName = "db-request.cancelled.json";
    public const string ResultFileName = "db-result.json";
    public const string RunLockFile = "db-request.lock";

    public static string Request(UpdatePaths paths) => Path.Combine(paths.StateRoot, RequestFileName);
    public static string Claimed(UpdatePaths paths) => Path.Combine(paths.StateRoot, ClaimedFileName);
    public static string Cancelled(UpdatePaths paths) => Path.Combine(paths.StateRoot, CancelledFileName);
    public static string Result(UpdatePaths paths) => Path.Combine(paths.StateRoot, ResultFileName);
    public static string RunLock(UpdatePaths paths) => Path.Combine(paths.StateRoot, RunLockFile);

    /// <summary>
    /// İstek çalışırken tutulan kilit dosyasını açar; açılamazsa null döner.
    /// Dönen akış kapatılana kadar kilit tutulur.
    /// </summary>
    public static FileStream? TryHoldRunLock(string path)
    {
        // While this stream is open, another FileShare.None open of the file fails, which is what
        // IsRunLockHeld detects.
        try
        {
            // OpenOrCreate + FileShare.Read: hiçbir yazma paylaşımı ayrıcalığı yok.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Kilit dosyası başka biri tarafından açık tutuluyorsa true döner; dosya
    /// yoksa kilit tutulmuyor sayılır.
    /// </summary>
    public static bool IsRunLockHeld(string path)
    {
        try
        {
            // An exclusive open succeeds only when no other handle is open, so success means no
            // one holds the lock; the probe is closed again at once.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Yedek yalnız restore- / restore-auto- / rollback- biçiminde olabilir,
    /// ardından 32 küçük onaltılık karakter gelir ve .bak ile bitmek zorundadır.
    /// </summary>
    public static bool IsAcceptedBackupFile(string name) =>
        !string.IsNullOrEmpty(name)
        && Regex.IsMatch(name, @"^(restore|restore-auto|rollback)-[0-9a-f]{32}\.bak$");

    /// <summary>
    /// İstek dosyasını ayrı bir ada taşır ve taşınan dosyanın yolunu döner;
    /// istek yoksa ya da taşınamazsa null döner.
    /// </summary>
    public static string? TryClaim(UpdatePaths paths)
    {
        // The claimed name is fixed, so a leftover claimed file from an earlier round is deleted
        // before the move.
        var path = Request(paths);
        var held = Claimed(paths);
        try
        {
            if (!File.Exists(path)) return null;
            if (File.Exists(held)) File.Delete(held);
            // Move fails if the request vanished between the check and the move; that is reported
            // as null, not thrown.
            File.Move(path, held);
            return held;
        }
        catch (FileNotFoundException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Henüz alınmamış isteği iptal dosyasına taşır. İstek yoksa false,
    /// taşınamadıysa null döner.
    /// </summary>
    public static bool? TryCancel(UpdatePaths paths)
    {
        try
        {
            // Overwrite replaces an older cancelled file. If the handler has already claimed the
            // request, the source is gone and this returns false.
            File.Move(Request(paths), Cancelled(paths), overwrite: true);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (IOException) when (!File.Exists(Request(paths))) { return false; }
        catch (IOException) { return null; }
    }
}

/// <summary>Updater hizmetindeki yetkili veritabanı geçidi: istek varsa onu çalıştırır ve sonucunu yazar.</summary>
public sealed class DatabaseRequestHandler(UpdatePaths paths, IDatabaseRequestRunner runner, IUpdateLog log, Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// The optional clock lets the expiry check be driven without real time.
    /// </summary>
    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    /// <summary>
    /// İstek yoksa ya da alınamazsa false döner. Varsa alır, geçerliyse
    /// çalıştırır, sonucu yazar ve her durumda alınan isteği siler.
    /// </summary>
    public async Task<bool> HandleAsync(CancellationToken ct = default)
    {
        var requestPath = DatabaseRequestFiles.Request(paths);
        // Cheap early exit before taking the lock, so an empty round creates no lock file beyond
        // what exists.
        if (!File.Exists(requestPath)) return false;

        // Kilit alınamazsa istek yerinde bırakılır.
        using var running = DatabaseRequestFiles.TryHoldRunLock(DatabaseRequestFiles.RunLock(paths));
        // Another run holds the lock, so the request stays in place for a later round.
        if (running is null) return false;

        // From here on, true is returned and the claimed file is deleted in the finally block, so
        // a bad request is consumed once and never retried.
        var claimedPath = DatabaseRequestFiles.TryClaim(paths);
        if (claimedPath is null) return false;

        // An unreadable or empty request gives null or an empty Id, and then no result is written
        // at all.
        var request = JsonFile.Read<DatabaseRequest>(claimedPath);
        var resultPath = DatabaseRequestFiles.Result(paths);

        try
        {
            // Önceki turun sonucu silinir; her istek sıfırdan yazılır.
            if (File.Exists(resultPath)) File.Delete(resultPath);

            // No result is written here because there is no Id for the till program to match it
            // against.
            if (request is null || request.Id == Guid.Empty)
            {
                log.Warn("Yetkili veritabanı isteği okunamadı; çalıştırılmadı.");
                return true;
            }

            // ExpiresAt equal to now already counts as expired.
            if (request.ExpiresAt <= Now)
            {
                log.Warn($"Yetkili veritabanı isteğinin süresi dolmuş ({request.Id}); çalıştırılmadı.");
                Write(request.Id, false, "expired", "İsteğin süresi doldu.");
                return true;
            }

            var server = paths.ComponentDirectory("server");
            log.Info($"Yetkili veritabanı isteği: {request.Operation} ({request.Id}).");
            try
            {
                await runner.ExecuteRequestAsync(server, claimedPath, resultPath, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Komut kendi sonucunu yazdıysa onun üzerine yazılmaz.
                log.Warn("Yetkili veritabanı isteği başarısız: " + ex.Message);
                // The runner may have written its own result before failing; it is kept only when
                // its Id matches.
                if (JsonFile.Read<DatabaseRequestResult>(resultPath)?.Id != request.Id)
                    Write(request.Id, false, "failed", ex.Message);
            }

            // Guarantees that every run request ends with a result for its own Id, even when the
            // runner returns without writing one.
            if (JsonFile.Read<DatabaseRequestResult>(resultPath)?.Id != request.Id)
                Write(request.Id, false, "failed", "Komut sonuç bırakmadı.");

            return true;
        }
        finally
        {
            // Only IOException is swallowed, so other delete errors still surface after the result
            // has been written.
            try { File.Delete(claimedPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Overwrites whatever result file is there.
    /// </summary>
    private void Write(Guid id, bool ok, string code, string? detail) =>
        JsonFile.Write(DatabaseRequestFiles.Result(paths), new DatabaseRequestResult
        {
            Id = id, Ok = ok, Code = code, Detail = detail, CompletedAt = Now
        });
}
