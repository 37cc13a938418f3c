using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Galvotec.Pos.Server.Integration;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Yedek şifreleme anahtar halkası. Etkin anahtar ve önceki anahtarlar JSON olarak
/// <see cref="IntegrationSecrets"/> içinde saklanır. Parola değişince eskisi <c>Previous</c>
/// listesine geçer (en fazla <see cref="MaxPrevious"/>). Geri yükleme bütün halkayı dener,
/// böylece rotasyon eski yedekleri okunmaz bırakmaz. Eski düz parola kaydı bulunursa ilk
/// yüklemede halkaya taşınır ve silinir.
/// </summary>
public sealed class BackupKeyRing
{
    /// <summary>
    /// Previous keys kept besides the current one; Set trims to this many, so a backup made eleven
    /// rotations back no longer finds its key.
    /// </summary>
    public const int MaxPrevious = 10;

    private readonly IntegrationSecrets secrets;
    private readonly ILogger<BackupKeyRing> logger;
    /// <summary>
    /// One lock guards both loading and writing, so a migration or Set cannot interleave with
    /// another load.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Yüklenmiş halka; <see cref="Invalidate"/> ile boşaltılır.</summary>
    private BackupKeyRingState? cache;

    public BackupKeyRing(IntegrationSecrets secrets, ILogger<BackupKeyRing> logger)
    {
        this.secrets = secrets;
        this.logger = logger;
    }

    /// <summary>Etkin bir parola ayarlanmış mı?</summary>
    public bool HasPassphrase => Load().Current is not null;

    /// <summary>Etkin parolanın ayarlandığı an.</summary>
    public DateTimeOffset? SetAt => Load().Current?.SetAt;

    /// <summary>
    /// Etkin anahtar (base64 alanları çözülmüş hâli). Henüz ayarlanmadıysa null döner.
    /// </summary>
    public BackupMasterKey? Current
    {
        get
        {
            var state = Load();
            return state.Current is { } c ? Materialize(c) : null;
        }
    }

    /// <summary>
    /// Verilen salt ve tur sayısına uyan anahtarı, etkin anahtardan başlayarak halkada arar.
    /// Bulunamazsa null döner.
    /// </summary>
    public byte[]? Find(byte[] salt, int iterations)
    {
        var state = Load();
        // The current key is tried first, then previous keys newest to oldest; the first entry
        // matching salt and iterations wins.
        var all = state.Current is { } c ? state.Previous.Prepend(c) : state.Previous;
        foreach (var entry in all)
        {
            var k = Materialize(entry);
            if (k.Matches(salt, iterations))
                return k.Key;
        }

        return null;
    }

    /// <summary>
    /// Verilen parola etkin anahtarla eşleşiyor mu? Karşılaştırma sabit sürelidir.
    /// </summary>
    public bool Verify(string passphrase)
    {
        var c = Current;
        if (c is null)
            return false;

        // Re-derives with the stored salt and iterations, so only the passphrase decides the
        // result.
        var candidate = BackupCrypto.DeriveMasterKey(passphrase, c.Salt, c.Iterations);
        try
        {
            return CryptographicOperations.FixedTimeEquals(candidate.Key, c.Key);
        }
        finally
        {
            // The candidate key is wiped even when the comparison throws.
            CryptographicOperations.ZeroMemory(candidate.Key);
        }
    }

    /// <summary>Parolayı 200.000 turla bir ana anahtara türetir.</summary>
    public static BackupMasterKey Derive(string passphrase) => BackupCrypto.DeriveMasterKey(passphrase, null, 200_000);

    /// <summary>Yeni anahtarı etkin yapar; eskisi halkanın başına geçer, en eskiler silinir.</summary>
    public void Set(BackupMasterKey key, DateTimeOffset now)
    {
        lock (gate)
        {
            var state = Load();
            // Copies the list so the cached state is not changed before Save replaces it.
            var previous = new List<Entry>(state.Previous);
            if (state.Current is { } current)
                previous.Insert(0, current);
            // Example: ten previous plus the demoted current makes eleven; the oldest one at index
            // 10 is dropped.
            if (previous.Count > MaxPrevious)
                previous.RemoveRange(MaxPrevious, previous.Count - MaxPrevious);

            Save(new BackupKeyRingState(
                new Entry(Convert.ToBase64String(key.Salt), key.Iterations, Convert.ToBase64String(key.Key), now),
                previous));
        }
    }

    public void Set(string passphrase, DateTimeOffset now) => Set(Derive(passphrase), now);

    /// <summary>Halkayı tamamen siler.</summary>
    internal void Clear()
    {
        lock (gate)
        {
            secrets.Delete(AciklamaAnahtarlar.BackupKeyRing);
            // Caches an empty ring instead of null so the next read does not reload and re-run
            // legacy migration.
            cache = new BackupKeyRingState(null, new List<Entry>());
        }
    }

    /// <summary>Önbelleği atar; sonraki okuma halkayı yeniden yükler.</summary>
    public void Invalidate()
    {
        // The lock keeps this from racing a Load that is about to store a fresh cache.
        lock (gate)
            cache = null;
    }

    private static BackupMasterKey Materialize(Entry entry) => new(Convert.FromBase64String(entry.Salt), entry.Iterations, Convert.FromBase64String(entry.Key));

    /// <summary>
    /// Halkanın yüklenmiş hâlini getirir. Kayıt bozuksa boş halka kullanılır. Etkin anahtar
    /// yoksa ve eski düz parola kaydı varsa, parola türetilip halkaya yazılır ve eski kayıt silinir.
    /// </summary>
    private BackupKeyRingState Load()
    {
        lock (gate)
        {
            if (cache is not null)
                return cache;

            // Null or whitespace counts as no ring, the same as a stored ring with no current key.
            var json = secrets.Get(AciklamaAnahtarlar.BackupKeyRing);
            BackupKeyRingState state;
            try
            {
                state = string.IsNullOrWhiteSpace(json)
                    ? new BackupKeyRingState(null, new List<Entry>())
                    : System.Text.Json.JsonSerializer.Deserialize<BackupKeyRingState>(json, Options) ?? new BackupKeyRingState(null, new List<Entry>());
            }
            catch (System.Text.Json.JsonException)
            {
                this.logger.LogError(AmaclamaKayitlari.ZE());
                state = new BackupKeyRingState(null, new List<Entry>());
            }

            // Migration runs only when no current key exists, so an existing ring is never
            // overwritten by the legacy passphrase.
            if (state.Current is null)
            {
                var raw = secrets.Get(AciklamaAnahtarlar.LegacyBackupPassphrase);
                if (raw is { Length: > 0 })
                {
                    // Derive uses a null salt here; the entry keeps whatever salt the derived key
                    // reports.
                    var migrated = Derive(raw);
                    state = new BackupKeyRingState(
                        new Entry(Convert.ToBase64String(migrated.Salt), migrated.Iterations, Convert.ToBase64String(migrated.Key), DateTimeOffset.UtcNow),
                        state.Previous);

                    try
                    {
                        // The legacy record is deleted only after the ring is saved, so a failed
                        // save leaves it to retry on a later load.
                        Save(state);
                        secrets.Delete(AciklamaAnahtarlar.LegacyBackupPassphrase);
                        this.logger.LogWarning(AmaclamaKayitlari.BM(1953));
                    }
                    catch (IOException ex)
                    {
                        this.logger.LogError(ex, AmaclamaKayitlari.AV(5578));
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        this.logger.LogError(ex, AmaclamaKayitlari.AV(5578));
                    }
                    catch (CryptographicException ex)
                    {
                        this.logger.LogError(ex, AmaclamaKayitlari.AV(5578));
                    }
                }
            }

            // The migrated state is cached even when saving failed, so this process uses it until
            // Invalidate.
            this.cache = state;
            return state;
        }
    }

    private void Save(BackupKeyRingState state)
    {
        secrets.Set(AciklamaAnahtarlar.BackupKeyRing, JsonSerializer.Serialize(state, BackupKeyRing.Options));
        // Keeps the cache in step with what was just written.
        this.cache = state;
    }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private sealed record Entry(string Salt, int Iterations, string Key, DateTimeOffset SetAt);

    private sealed record BackupKeyRingState(Entry? Current, List<Entry> Previous);
}
