using System.Security.Cryptography;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Entities;

/// <summary>
/// Lockout resets the failure counter, so after the lock expires the user gets a fresh run of
/// MaxFailedAttempts tries.
/// </summary>
public sealed class User : Entity
{
    public const int MaxFailedAttempts = 5;

    /// <summary>5 hatalı denemede 15 dakika kilitlenir (kabul kriteri).</summary>
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Parameterless constructor for materialisation; fields start empty and are filled from
    /// storage.
    /// </summary>
    private User() { Name = string.Empty; PinHash = string.Empty; SecurityStamp = string.Empty; }

    public User(string name, string pin, Guid roleId, DateTimeOffset now, bool mustChangePin = true)
    {
        Name = RequireText(name, AppErrors.NameRequired);
        // Hash validates the PIN format first, so a malformed PIN fails construction before any
        // state is set.
        PinHash = PinHasher.Hash(pin);
        RoleId = roleId;
        IsActive = true;
        CreatedAt = now;
        PinChangedAt = now;
        MustChangePin = mustChangePin; // ilk girişte PIN değiştirilsin
        SecurityStamp = NewStamp();
    }

    public string Name { get; private set; }
    public string PinHash { get; private set; }
    public Guid RoleId { get; private set; }
    public Role? Role { get; private set; }
    public bool IsActive { get; private set; }
    public int FailedPinAttempts { get; private set; }

    /// <summary>Bir sonraki deneme için beklenmesi gereken zaman (artan gecikme).</summary>
    public DateTimeOffset? NextAttemptAt { get; private set; }
    public DateTimeOffset? LockedUntil { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? LastLoginAt { get; private set; }

    /// <summary>İlk girişte (ve yönetici sıfırlamasında) yeni PIN'e zorla.</summary>
    public bool MustChangePin { get; private set; }
    public DateTimeOffset PinChangedAt { get; private set; }

    /// <summary>Oturum güvenlik damgası — rol değişince/oturum kapatılınca değişir; açık şifre değil.</summary>
    public string SecurityStamp { get; private set; }

    public void Rename(string name) => Name = RequireText(name, AppErrors.NameRequired);

    public void ChangeRole(Guid roleId)
    {
        // Reassigning the same role keeps the stamp, so existing sessions are not dropped
        // needlessly.
        if (RoleId == roleId) return;
        RoleId = roleId;
        SecurityStamp = NewStamp(); // rol değişince her cihaz oturumu yeniden kurar
    }

    /// <summary>Yönetici sıfırlar: geçici PIN, ilk girişte değiştirtilir.</summary>
    public void ResetPin(string pin, DateTimeOffset now)
    {
        SetPinCore(pin, now);
        MustChangePin = true;
    }

    /// <summary>Kullanıcı kendi PIN'ini değiştirir (mevcut PIN ile doğrulanır).</summary>
    public void ChangeOwnPin(string currentPin, string newPin, DateTimeOffset now)
    {
        // The current PIN is checked without RegisterFailure, so a wrong current PIN here does not
        // count toward lockout.
        if (!MatchesPin(currentPin))
            throw new DomainException(AppErrors.PinIncorrect);
        // Compared against the new hash after the check above, so reusing the current PIN is
        // rejected.
        if (MatchesPin(newPin))
            throw new DomainException(AppErrors.PinSame);
        SetPinCore(newPin, now);
        MustChangePin = false;
    }

    /// <summary>Yönetici onayıyla PIN kurtarma — kullanıcının kendi PIN değişmiş sayılır.</summary>
    public void RecoverPin(string newPin, DateTimeOffset now)
    {
        SetPinCore(newPin, now);
        MustChangePin = false;
    }

    /// <summary>Politika PIN yaş sınırı (0 = kapalı).</summary>
    public bool IsPinExpired(DateTimeOffset now, int maxAgeDays)
        => maxAgeDays > 0 && PinChangedAt.AddDays(maxAgeDays) < now;

    public void Activate()
    {
        IsActive = true;
        SecurityStamp = NewStamp(); // pasifken açılmış eski oturumlar düşer
    }

    public void Deactivate()
    {
        IsActive = false;
        SecurityStamp = NewStamp(); // pasifleşen kullanıcı hemen düşer
    }

    /// <summary>
    /// The lock ends exactly at LockedUntil; a value equal to now already counts as unlocked.
    /// </summary>
    public bool IsLocked(DateTimeOffset now) => LockedUntil is { } until && until > now;

    public bool MatchesPin(string pin) => PinHasher.Verify(pin, PinHash);

    /// <summary>Sunucu tarafı oturum (re)validasyonu — deneme sayacını BOZMAZ.</summary>
    public void EnsureCanAttempt(DateTimeOffset now)
    {
        if (!IsActive)
            throw new DomainException(AppErrors.UserInactive);
        AttemptThrottle.EnsureCanAttempt(LockedUntil, NextAttemptAt, now);
    }

    /// <summary>Sunucu tarafı giriş denemesi: kilit > eşleşme.</summary>
    public void Authenticate(string pin, DateTimeOffset now)
    {
        // Lock and delay are checked before the PIN, so a correct PIN is refused while throttled
        // and a refused attempt is not counted.
        EnsureCanAttempt(now);
        if (!MatchesPin(pin))
        {
            // The failure is recorded on the entity before throwing; the caller must persist it
            // even though the call fails.
            RegisterFailure(now);
            throw new DomainException(AppErrors.PinIncorrect);
        }
        RecordLogin(now);
    }

    /// <summary>Tek başarısız deneme: artan gecikme; eşikte kilitle.</summary>
    public void RegisterFailure(DateTimeOffset now)
    {
        FailedPinAttempts++;
        // The fifth failure sets LockedUntil to now plus 15 minutes, clears the delay and restarts
        // the count at zero.
        if (FailedPinAttempts >= MaxFailedAttempts)
        {
            LockedUntil = now + LockoutDuration;
            NextAttemptAt = null;
            FailedPinAttempts = 0;
            return;
        }
        // With 2 failures, DelayAfter(2) decides the wait; a zero delay leaves NextAttemptAt empty
        // so the next try is immediate.
        var delay = AttemptThrottle.DelayAfter(FailedPinAttempts);
        NextAttemptAt = delay > TimeSpan.Zero ? now + delay : null;
    }

    public void RecordLogin(DateTimeOffset now)
    {
        FailedPinAttempts = 0;
        LockedUntil = null;
        NextAttemptAt = null;
        LastLoginAt = now;
    }

    public void Unlock()
    {
        FailedPinAttempts = 0;
        LockedUntil = null;
        NextAttemptAt = null;
    }

    private void SetPinCore(string pin, DateTimeOffset now)
    {
        PinHash = PinHasher.Hash(pin);
        PinChangedAt = now;
        // Setting a PIN clears any lock and pending delay, so a reset also releases a locked user.
        Unlock();
        SecurityStamp = NewStamp(); // eski PIN ile açılan oturumlar düşer
    }

    private static string NewStamp() => Guid.NewGuid().ToString("N");
}
