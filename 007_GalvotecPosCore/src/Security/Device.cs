/*
 * Models a registered client device that authenticates with a random secret and tracks failed PIN
 * attempts. Only the SHA-256 hash of the secret is kept. Register returns the plaintext secret
 * once, alongside the new device. VerifySecret later hashes a presented secret and compares it
 * with the stored hash. A PIN check calls EnsureCanAttempt first, then RegisterFailedPin or
 * RegisterSuccessfulPin, which update the shared counter, NextAttemptAt and LockedUntil.
 */
using System.Security.Cryptography;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Security;

// Mobil istemci cihazı: sunucuda kayıtlı kimlik + gizli anahtar.
public sealed class Device : Entity
{
    public const int MaxFailedAttempts = 10;

    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    private Device()
    {
        Name = string.Empty;
        SecretHash = string.Empty;
    }

    private Device(string name, DeviceKind kind, string secretHash, Guid registeredBy, DateTimeOffset now)
    {
        Name = RequireText(name, "name_required", 80);
        Kind = kind;
        SecretHash = secretHash;
        RegisteredByUserId = registeredBy;
        RegisteredAt = now;
        IsActive = true;
    }

    public string Name { get; private set; }
    public DeviceKind Kind { get; private set; }
    public string SecretHash { get; private set; }
    public Guid RegisteredByUserId { get; private set; }
    public DateTimeOffset RegisteredAt { get; private set; }
    public DateTimeOffset? LastSeenAt { get; private set; }
    public bool IsActive { get; private set; }
    public int FailedPinAttempts { get; private set; }
    public DateTimeOffset? NextAttemptAt { get; private set; }
    public DateTimeOffset? LockedUntil { get; private set; }
    public string? SessionStamp { get; private set; }

    public static (Device Device, string Secret) Register(string name, DeviceKind kind, OpContext ctx)
    {
        ctx.Require(Permission.ManageSettings);   // cihaz kaydı: ayar yönetme izni
        // 32 random bytes become a Base64 string, and only its hash is stored, so the returned
        // secret is the only plaintext copy.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return (new Device(name, kind, HashSecret(secret), ctx.UserId, ctx.Now), secret);
    }

    // Aktif cihazın gizli anahtarını sabit zamanlı karşılaştırmayla doğrular.
    public bool VerifySecret(string secret)
    {
        if (!IsActive || string.IsNullOrEmpty(secret)) return false;
        // Both values are hex-encoded SHA-256 hashes from HashSecret, so they decode to byte
        // arrays that FixedTimeEquals can compare.
        var candidate = Convert.FromHexString(HashSecret(secret));
        var stored = Convert.FromHexString(SecretHash);
        return CryptographicOperations.FixedTimeEquals(candidate, stored);
    }

    public void EnsureCanAttempt(DateTimeOffset now)
        => AttemptThrottle.EnsureCanAttempt(LockedUntil, NextAttemptAt, now);

    public void RegisterFailedPin(DateTimeOffset now)
    {
        FailedPinAttempts++;
        // The tenth failure sets a 15-minute lock and clears the counter and the wait. After the
        // lock ends, attempts start again with no delay.
        if (FailedPinAttempts >= MaxFailedAttempts)
        {
            LockedUntil = now.Add(LockoutDuration);
            NextAttemptAt = null;
            FailedPinAttempts = 0;
            return;
        }

        var delay = AttemptThrottle.DelayAfter(FailedPinAttempts);
        // After failures 1 and 2 NextAttemptAt is cleared; after failure 3 it becomes now plus 2
        // seconds.
        NextAttemptAt = delay > TimeSpan.Zero ? now.Add(delay) : null;
    }

    public void RegisterSuccessfulPin(DateTimeOffset now)
    {
        FailedPinAttempts = 0;
        NextAttemptAt = null;
        LockedUntil = null;
        LastSeenAt = now;
    }

    public void Touch(DateTimeOffset now) => LastSeenAt = now;

    public string RotateSessionStamp()
    {
        SessionStamp = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return SessionStamp;
    }

    public void Rename(string name) => Name = RequireText(name, "name_required", 80);

    public void Deactivate() => IsActive = false;

    /// <summary>
    /// Reactivating also clears any lock, pending wait and attempt counter.
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        Unlock();
    }

    public void Unlock()
    {
        FailedPinAttempts = 0;
        NextAttemptAt = null;
        LockedUntil = null;
    }

    private static string HashSecret(string secret) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret)));
}
