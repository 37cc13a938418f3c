/*
 * Keeps a local copy of the customer display's logo, QR menu address and image slides so the
 * display can still show them without the server. LoadAsync first reads the manifest in dir, and a
 * session lacking ManageSettings gets only that disk copy. Otherwise it refreshes each part in its
 * own Guarded step, where a failed step leaves the disk value in place. It then writes the new
 * manifest, deletes prefixed files the manifest no longer names, and resolves the names to
 * existing full paths through Collect. Cancellation is not caught, so it ends LoadAsync before the
 * manifest is written.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.QrMenu;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// İnternet/sunucu kesilince kullanılan son-çare müşteri ekranı varlıkları.
/// Yetkili kullanıcıyla (<see cref="Permission.ManageSettings"/>) markayı, QR menü adresini ve
/// dijital levha görsellerini getirip <paramref name="dir"/>'e yazar; sonraki çevrimdışı açılışlar
/// bunları sunucudan değil buradan okur (<see cref="LoadAsync(IPosApi, ISessionContext, string, bool, ILogger, CancellationToken)"/>).
/// </summary>
public static class CustomerDisplayFallbackMedia
{
    /// <summary>En çok kaç levha görseli tutulur.</summary>
    public const int MaxSlides = 10;

    /// <summary>Son-çare kaynak dizinindeki manifest dosyasının adı.</summary>
    public const string ManifestName = "yedek-kaynaklar.json";

    // Bu önayla başlayan ve manifestte olmayan her şey yetim sayılır → temizlikte silinir.
    public const string FilePrefix = "yedek-";
    // İnternetsiz ekranda QR altında gösterilen kısa çağrı.
    public const string QrCaption = "Menümüz telefonunuzda: kodu okutun";

    /// <summary>
    /// Allows a leading letter or digit followed by up to 120 letters, digits, dots, underscores or
    /// hyphens, so names like "../x" or "a/b.png" fail and are never combined into a path.
    /// </summary>
    private static readonly Regex SafeName = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,120}$",
        RegexOptions.Compiled);

    /// <summary>Bu ad son-çare dizinine ait bir dosya mı?</summary>
    public static bool IsFallbackFile(string fileName) =>
        fileName.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
        || fileName.Equals(ManifestName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Varlıkları son-çare dizinine günceller, oradaki manifesti döner. Yetki yoksa diskteki
    /// manifest döner; alınamayan bir parça için eldeki değer korunur.
    /// <paramref name="wantSlides"/>: false ise levhalar güncellenmez.
    /// </summary>
    public static async Task<CustomerDisplayFallback> LoadAsync(
        IPosApi api, ISessionContext session, string dir, bool wantSlides, ILogger log,
        CancellationToken ct = default)
    {
        var fromDisk = Read(dir);
        // Without the permission nothing is fetched or pruned, and a missing or unreadable
        // manifest yields CustomerDisplayFallback.Empty through Collect.
        if (!session.Has(Permission.ManageSettings)) return Collect(dir, fromDisk);

        // These start from the disk manifest, so any part whose Guarded step throws is written
        // back unchanged.
        string? logo = fromDisk?.Logo, qr = fromDisk?.QrUrl;
        var slides = fromDisk?.Slides ?? new List<string>();

        await Guarded(async () =>
        {
            var status = await api.GetQrMenuStatusAsync(ct);
            // The address is kept only when both the module and the menu are enabled and a
            // non-blank URL is given. Any other answer clears it, so a disabled menu stops showing
            // its old code.
            qr = status is { ModuleEnabled: true, Enabled: true } && !string.IsNullOrWhiteSpace(status.MenuUrl)
                ? status.MenuUrl
                : null; // eski adres kalmasın
        }, "yönetici- QR", log);

        await Guarded(async () =>
        {
            var logoBytes = await api.GetQrMenuLogoAsync(ct);
            // A null or empty answer means the logo was removed: logo becomes null, and Prune then
            // deletes the old file. The saved name follows the content, e.g. JPEG bytes are stored
            // as FilePrefix + "logo.jpg".
            if (logoBytes is { Length: > 0 })
            {
                logo = FilePrefix + "logo" + ImageExtension(logoBytes);
                await SaveAtomicAsync(dir, logo, logoBytes, ct);
            }
            else
            {
                logo = null; // kaldırılmış
            }
        }, "yönetici- görünü", log);

        // Slides refresh only when requested and when the api also implements IMenuBoardApi;
        // otherwise the disk list is kept.
        if (wantSlides && api is IMenuBoardApi board)
        {
            await Guarded(async () =>
            {
                var state = await board.GetMenuBoardStateAsync(ct);
                var names = new List<string>();
                // Only images count, newest first. With 15 images, only the 10 most recent by
                // CreatedAt are considered, and entries skipped below are not replaced by older
                // ones.
                foreach (var m in state.Media.Where(m => m.Kind == MediaKind.Image)
                                              .OrderByDescending(m => m.CreatedAt).Take(MaxSlides))
                {
                    var file = MenuBoardThumbnails.FileOf(m);
                    // Entries without a file name, or whose name fails SafeName, are skipped.
                    if (file is null || !SafeName.IsMatch(file)) continue;
                    var local = FilePrefix + file;

                    // Zaten indirilmiş dosya yeniden indirilmez.
                    if (!File.Exists(Path.Combine(dir, local)))
                    {
                        var bytes = await board.GetMenuBoardMediaFileAsync(file, ct);
                        // An empty download is not saved, so that slide drops out of the list.
                        if (bytes is not { Length: > 0 }) continue;
                        await SaveAtomicAsync(dir, local, bytes, ct);
                    }
                    names.Add(local);
                }
                // The list is replaced only after the whole loop finishes. If a download throws,
                // Guarded swallows it and the previous slide list stands.
                slides = names;
            }, "levha", log);
        }

        var manifest = new Manifest(logo, slides, qr);
        // A failed write is only logged; the fresh manifest is still used for pruning and for the
        // returned result.
        Write(dir, manifest, log);
        Prune(dir, manifest);
        return Collect(dir, manifest);
    }

    private static CustomerDisplayFallback Collect(string dir, Manifest? m)
    {
        if (m is null) return CustomerDisplayFallback.Empty;
        // Each name must pass SafeName and exist in dir; entries failing either check are dropped
        // instead of being returned as paths.
        var slides = m.Slides
            .Select(name => name is not null && SafeName.IsMatch(name)
                         && File.Exists(Path.Combine(dir, name))
                ? Path.Combine(dir, name) : null)
            .OfType<string>()
            .Select(p => new CustomerDisplaySlide(p, false))
            .ToList();
        string? logo = m.Logo is not null && SafeName.IsMatch(m.Logo)
                       && File.Exists(Path.Combine(dir, m.Logo))
            ? Path.Combine(dir, m.Logo) : null;
        return new CustomerDisplayFallback(logo, slides, m.QrUrl);
    }

    private static Manifest? Read(string dir)
    {
        try
        {
            var f = Path.Combine(dir, ManifestName);
            // Read errors and malformed JSON give null, as does a file whose JSON body is null.
            return File.Exists(f)
                ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(f))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null; // bozuk/erişilemez manifest yok sayılır
        }
    }

    private static void Write(string dir, Manifest m, ILogger log)
    {
        try
        {
            File.WriteAllText(Path.Combine(dir, ManifestName),
                JsonSerializer.Serialize(m));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(e, "Müşteri ekranı son-çare manifesti yazılamadı"); // bir sonraki turda dener
        }
    }

    private static void Prune(string dir, Manifest m)
    {
        // ManifestName is added because it also begins with FilePrefix and would otherwise be
        // matched and deleted. Lookups ignore case, as IsFallbackFile does.
        var keep = new HashSet<string>(m.Slides, StringComparer.OrdinalIgnoreCase) { ManifestName };
        if (m.Logo is not null) keep.Add(m.Logo);
        try
        {
            // Leftover ".part" files from an interrupted save also match the prefix and are
            // removed here. A missing directory or an enumeration error simply skips pruning.
            foreach (var f in Directory.EnumerateFiles(dir, FilePrefix + "*"))
            {
                if (keep.Contains(Path.GetFileName(f))) continue;
                // A file that cannot be deleted now is left for a later run.
                try
                {
                    File.Delete(f);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Tek bir indirme/kaydetme adımını çalıştırır; iptal dışındaki hatalar günlüğe yazılıp yutulur.
    /// </summary>
    private static async Task Guarded(Func<Task> work, string what, ILogger log)
    {
        try
        {
            await work();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // 403 answers are logged as warnings because they point to missing rights; other
            // failures are logged only at debug level.
            if (e is Api.ApiException { Status: System.Net.HttpStatusCode.Forbidden })
                log.LogWarning(e, "Müşteri ekranı " + what + " kaydı atlandı (yetki yok)");
            else
                log.LogDebug(e, "Müşteri ekranı " + what + " kaydı güncellenemedi");
        }
    }

    /// <summary>
    /// Picks the extension from the leading bytes: a PNG or JPEG signature, or "WEBP" at offsets
    /// 8–11. Anything else, including arrays too short to test, falls back to ".png".
    /// </summary>
    public static string ImageExtension(byte[] b) =>
        b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 ? ".png"
        : b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 ? ".jpg"
        : b.Length >= 12 && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P' ? ".webp"
        : ".png";

    private static async Task SaveAtomicAsync(string dir, string name, byte[] bytes, CancellationToken ct)
    {
        var dest = Path.Combine(dir, name);
        // Bytes go to a ".part" file first and are moved onto dest only once fully written, so
        // dest only ever receives the finished file; the overwrite flag replaces an earlier copy.
        var tmp = dest + ".part";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        File.Move(tmp, dest, true);
    }

    /// <summary>
    /// Serialized with default JsonSerializer options, so the property names are the JSON keys.
    /// Renaming a property makes older manifests read back without that value.
    /// </summary>
    private sealed record Manifest(string? Logo, List<string> Slides, string? QrUrl);
}
