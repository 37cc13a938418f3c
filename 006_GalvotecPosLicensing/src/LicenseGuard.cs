/*
 * Gates licensed operations behind a cached license snapshot from an injected provider. The
 * constructor reads the provider once and schedules the next read. Current and TryGetModuleKey
 * reread under a lock once that time has passed, while Refresh rereads at once. Has, Require and
 * RequireCapability all go through Current, so any of them may trigger a provider call.
 * TryGetModuleKey derives a 32-byte HKDF-SHA256 key, but only when the status is operational and
 * includes the module.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Bir anlık lisans girdisi: doğrulama dışarıda yapılır, bulgular buraya
/// basit veri olarak geçirilir.
/// </summary>
/// <param name="Status">Doğrulanmış lisans durumu.</param>
/// <param name="SignedLicense">Durumu üreten imzalı lisans; modül anahtarı
/// bunun üzerinden HKDF ile türetilir.</param>
public sealed record LicenseSnapshot(LicenseStatus Status, string? SignedLicense);

/// <summary>
/// Kritik operasyonların önündeki lisans kapısı. Lisans durumu kısa ömürlü
/// önbellekte tutulur ve rastgele seçilen aralıklarla yeniden okunur; modül
/// anahtarı yalnızca geçerli ve modülü içeren bir lisanstan türetilir.
/// </summary>
public sealed class LicenseGuard : ILicenseGuard
{
    private readonly Func<LicenseSnapshot> m_provider;
    private readonly Func<DateTime> m_utcNow;
    private readonly TimeSpan m_minInterval;
    private readonly TimeSpan m_maxInterval;
    private readonly object m_lock = new();

    /// <summary>
    /// These three fields change together and are written only in the constructor or while m_lock
    /// is held.
    /// </summary>
    private LicenseSnapshot m_cached;
    private DateTime m_validatedAtUtc;
    private DateTime m_refreshAtUtc;

    public LicenseGuard(
        Func<LicenseSnapshot> provider,
        Func<DateTime>? utcNow = null,
        TimeSpan? minInterval = null,
        TimeSpan? maxInterval = null)
    {
        m_provider = provider;
        m_utcNow = utcNow ?? (static () => DateTime.UtcNow);
        m_minInterval = minInterval ?? TimeSpan.FromMinutes(3);
        m_maxInterval = maxInterval ?? TimeSpan.FromMinutes(12);

        // The provider runs synchronously here, so any exception it throws escapes the
        // constructor.
        m_cached = provider();
        m_validatedAtUtc = m_utcNow();
        ScheduleNextRefresh();
    }

    public LicenseStatus Current
    {
        get
        {
            lock (m_lock)
            {
                // Refreshing before the read keeps the returned status no older than the scheduled
                // interval.
                RefreshIfDue();
                return m_cached.Status;
            }
        }
    }

    public OperationCapabilities Capabilities => Current.Capabilities;

    public LicenseStatus Refresh()
    {
        lock (m_lock)
        {
            m_cached = m_provider();
            m_validatedAtUtc = m_utcNow();
            ScheduleNextRefresh();
            return m_cached.Status;
        }
    }

    public bool Has(LicenseModule module)
    {
        LicenseStatus s = Current;
        return s.IsOperational && s.HasModule(module);
    }

    public void Require(LicenseModule module)
    {
        LicenseStatus s = Current;
        if (!s.IsOperational)
        {
            throw new LicenseDeniedException(module, s.State, s.Message);
        }

        if (!s.HasModule(module))
        {
            throw new LicenseDeniedException(
                module,
                s.State,
                Messages.Format(
                    ht.jo.Cx(),
                    ModuleCatalog.DisplayName(module)));
        }
    }

    public void RequireCapability(
        Func<OperationCapabilities, bool> capability,
        string deniedMessage)
    {
        LicenseStatus s = Current;
        if (!capability(s.Capabilities))
        {
            // Module is null because a capability, not a module, was denied.
            throw new LicenseDeniedException(null, s.State, deniedMessage);
        }
    }

    public bool TryGetModuleKey(LicenseModule module, out byte[] key)
    {
        key = Array.Empty<byte>();
        LicenseSnapshot snapshot;
        // The snapshot reference is copied under the lock, and hashing happens outside it so other
        // callers are not blocked.
        lock (m_lock)
        {
            RefreshIfDue();
            snapshot = m_cached;
        }

        LicenseStatus status = snapshot.Status;
        if (!status.IsOperational ||
            !status.HasModule(module) ||
            snapshot.SignedLicense is null ||
            status.License is null)
        {
            return false;
        }

        // The input key material is the hash of the whole signed license text, so any change to
        // that text changes every module key.
        byte[] ikm = SHA256.HashData(Encoding.UTF8.GetBytes(snapshot.SignedLicense));
        // The info string mixes the license id, device id and the module's integer value, so each
        // module gets a distinct key from the same license.
        byte[] info = Encoding.UTF8.GetBytes(
            $"{ht.jo.gh()}{status.License.LicenseId.ToString(ht.jo.EG())}{ht.jo.EF()}{status.License.DeviceId.ToString(ht.jo.EG())}{ht.jo.EF()}{(int)module}");
        key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: info);
        return true;
    }

    private void RefreshIfDue()
    {
        if (m_utcNow() < m_refreshAtUtc)
        {
            return;
        }

        m_cached = m_provider();
        m_validatedAtUtc = m_utcNow();
        ScheduleNextRefresh();
    }

    private void ScheduleNextRefresh()
    {
        // Önbellek lisans durumunu uzun süre saklamasın: bir sonraki doğrulama
        // en kısa ile en uzun aralık arasında rastgele bir anda yapılır.
        TimeSpan range = m_maxInterval - m_minInterval;
        // With the defaults, the range is 9 minutes, or 540000 ms. GetInt32(540001) then returns 0
        // to 540000, so the next read lands 3 to 12 minutes after validation, both ends included.
        // If max is not above min, the jitter is zero.
        TimeSpan jitter = range > TimeSpan.Zero
            ? TimeSpan.FromMilliseconds(
                RandomNumberGenerator.GetInt32(
                    (int)range.TotalMilliseconds + 1))
            : TimeSpan.Zero;
        // The schedule counts from m_validatedAtUtc, the clock value read right after the provider
        // returned.
        m_refreshAtUtc = m_validatedAtUtc + m_minInterval + jitter;
    }
}
