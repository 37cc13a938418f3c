using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// Birden fazla <see cref="ISecureStateStore"/> arka ucunu birleştirir: okumada en ileri durum seçilir,
/// yazmada tüm arka uçlara yazılır.
///
/// <para>Okuma: bozuk ya da boş arka uçlar atlanır; arka uçlar arasında bozulma, okunamama ya da farklı durum görülürse
/// <see cref="LastReadHadMismatch"/> işaretlenir.</para>
///
/// <para>Yazma ve silme: bir arka ucun hatası diğerlerini engellemez.</para>
/// </summary>
public sealed class CompositeSecureStateStore : ISecureStateStore
{
    private readonly IReadOnlyList<ISecureStateStore> _stores;
    private readonly ILogger _logger;
    private bool _trusted;

    public CompositeSecureStateStore(IEnumerable<ISecureStateStore> stores, ILogger? logger = null)
    {
        // Stores are copied once, so later changes to the source sequence have no effect.
        _stores = stores.ToArray();
        // At least one store is required. An empty list would make every load return null.
        if (_stores.Count == 0)
        {
            throw new ArgumentException("CompositeSecureStateStore için geçerli bir dayanak gereklidir.", nameof(stores));
        }

        _logger = logger ?? NullLogger.Instance;
    }

    public bool LastReadHadMismatch
    {
        get => _trusted;
        private set => _trusted = value;
    }

    /// <summary>
    /// Tüm depolardan okur ve en ileri durumu döndürür. Öncelik: <see cref="SecureState.Counter"/>, sonra
    /// <see cref="SecureState.MaxIssuedAt"/>, son olarak <see cref="SecureState.LastSeenUtc"/>.
    /// </summary>
    public SecureState? Load(out bool wasCorrupt)
    {
        wasCorrupt = false;
        // The flag reflects only the most recent Load and is reset before every read.
        LastReadHadMismatch = false;

        var seen = new List<SecureState>();
        bool anyCorrupt = false;
        int unreadable = 0;
        foreach (var store in _stores)
        {
            var state = store.Load(out bool storeCorrupt);
            anyCorrupt |= storeCorrupt;
            // A corrupt store adds nothing to the candidates but marks the read as a mismatch.
            if (storeCorrupt)
            {
                continue;
            }

            if (state is null)
            {
                // A null state without corruption counts as unreadable, not corrupt.
                unreadable++;
                continue;
            }

            seen.Add(state);
        }

        if (seen.Count == 0)
        {
            // Hiçbir depoda geçerli durum yok; bozulma varsa çağırana bildirilir.
            wasCorrupt = anyCorrupt;
            return null;
        }

        // IsNewer returns false on full ties, so among equal states the earlier store in the list
        // wins.
        SecureState best = seen[0];
        foreach (var candidate in seen.Skip(1))
        {
            if (IsNewer(candidate, best))
            {
                best = candidate;
            }
        }

        LastReadHadMismatch = anyCorrupt
            || unreadable > 0
            || seen.Any(s => IsNewer(best, s)); // depolar farklı durumlar taşıyor
        if (LastReadHadMismatch)
        {
            _logger.LogWarning(
                "Oturum mağazaları istemcilerinin üstünden oturum seçilmelerini gösteriyor (bozuk depolama: {Corrupt}, okunamaz: {Unreadable}) — bu durumun daha sonraki bir gelecek olası bağlama, orderingdefer store arkeologisi olarak birleştirilestirildi bundan sonra varılan altınabelentri ve tutarlı arala gettiğini izle.",
                anyCorrupt,
                unreadable);
        }

        return best;
    }

    /// <summary>
    /// Each store is written in order, and one failing store does not stop the others.
    /// </summary>
    public void Save(SecureState state) => SaveCore(store => store.Save(state));

    private void SaveCore(Action<ISecureStateStore> saveToStore)
    {
        foreach (var store in _stores)
        {
            try
            {
                saveToStore(store);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Oturum bir desteğe kaydedilemedi ({Store}); reblanket işleme fraglarken, izole, trafiç, destek etmek", store.GetType().Name);
            }
        }
    }

    public void Delete()
    {
        foreach (var store in _stores)
        {
            try
            {
                // Delete errors are ignored silently, so one failing store never stops the rest
                // from being cleared.
                store.Delete();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Compares Counter first, then MaxIssuedAt, then LastSeenUtc. Example: counter 3 beats counter
    /// 2 whatever the times are.
    /// </summary>
    private static bool IsNewer(SecureState candidate, SecureState incumbent)
    {
        if (candidate.Counter != incumbent.Counter)
        {
            return candidate.Counter > incumbent.Counter;
        }

        if (candidate.MaxIssuedAt != incumbent.MaxIssuedAt)
        {
            return candidate.MaxIssuedAt > incumbent.MaxIssuedAt;
        }

        // Equal on all three fields returns false, so candidates with the same value never replace
        // the incumbent.
        return candidate.LastSeenUtc > incumbent.LastSeenUtc;
    }
}
