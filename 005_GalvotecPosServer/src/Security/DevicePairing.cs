/*
 * Keeps one in-memory six-digit pairing code and short-lived handshake sessions bound to it, with
 * all state guarded by a single lock. CreateCode replaces the code and drops every session. Start
 * opens a session tagged with the code's generation and hands out a server nonce. Verify checks
 * the client proof against a key derived from the code and that nonce; it spends an attempt on
 * failure and consumes the code on success. The expected call order is CreateCode, then Start,
 * then Verify with the returned pairing id.
 */
namespace Galvotec.Pos.Server.Security;

using System.Security.Cryptography;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Pairing;
using Galvotec.Pos.Core.Common;
using Microsoft.Extensions.Options;

/// <summary>
/// Ekranda gösterilen 6 haneli eşleştirme kodu ve el sıkışma oturumları.
///
/// Bellekte tutulur. Kodun ömrü, oturum ömrü ve deneme sayısı ayarlardan gelir;
/// anahtar türetme ve kanıt doğrulama <see cref="PairingProtocol"/>'dadır.
/// </summary>
public sealed class DevicePairing
{
    private readonly TimeProvider time;
    private readonly IOptions<PairingOptions> options;
    /// <summary>
    /// Every read or write of active and sessions happens inside this lock, including the lazy
    /// expiry done by Current.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Tek etkin kod var: Yenilenince eskisi geçersiz.</summary>
    private ActiveCode? active;

    /// <summary>
    /// Each session records the generation of the code it started under, so a session left over
    /// from a replaced code is rejected in Verify.
    /// </summary>
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);

    public DevicePairing(TimeProvider time, IOptions<PairingOptions> options)
    {
        this.time = time;
        this.options = options;
    }

    private PairingOptions O => options.Value;

    /// <summary>Süresi dolmamış etkin bir kod var mı.</summary>
    public bool HasActiveCode
    {
        get { lock (gate) { return Current() is not null; } }
    }

    /// <summary>Yeni kod üret; önceki kod ve açık oturumlar geçersiz olur.</summary>
    /// <param name="kind">Kodun hangi cihaz türü için üretildiği.</param>
    public (string Code, DateTimeOffset ExpiresAt) CreateCode(
        Guid createdByUserId,
        DeviceKind? kind = null,
        string? station = null)
    {
        // The upper bound is exclusive, so values run from 0 to 999999, and D6 pads them; for
        // example 42 becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        // Lifetimes below 10 seconds are raised to 10. Sessions use UTC time while codes use local
        // time, but DateTimeOffset comparisons compare instants, so mixing the two is consistent.
        var expires = time.GetLocalNow().AddSeconds(Math.Max(10, O.CodeLifetimeSeconds));
        lock (gate)
        {
            active = new ActiveCode
            {
                Code = code,
                Generation = Guid.NewGuid(),
                CreatedByUserId = createdByUserId,
                ExpiresAt = expires,
                AttemptsLeft = Math.Max(1, O.MaxAttempts),
                Kind = kind,
                Station = string.IsNullOrWhiteSpace(station) ? null : station.Trim(),
            };
            // Handshakes begun under the previous code can no longer complete.
            sessions.Clear();
        }

        return (code, expires);
    }

    /// <summary>Etkin kodu iptal et. True: bir kod vardı.</summary>
    public bool Revoke()
    {
        lock (gate)
        {
            var had = Current() is not null;
            Kill();
            return had;
        }
    }

    /// <summary>El sıkışmayı başlatır: oturum kimliği ve sunucu nonce'u üretir.</summary>
    public PairStartResponse Start(string clientNonce, string cert)
    {
        lock (gate)
        {
            var current = Current()
                ?? throw new DomainException("PAIRING_CODE_EXPIRED");
            // Expired sessions are dropped before counting, so the cap of 64 counts only live
            // sessions.
            Sweep();
            if (sessions.Count >= 64)
            {
                throw new DomainException("LIMIT");
            }

            // 16 random bytes give a 32-character hex id, and 32 bytes give a 44-character base64
            // nonce.
            var pairingId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var serverNonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var lifetime = Math.Max(10, O.SessionLifetimeSeconds);
            sessions[pairingId] = new Session(
                current.Generation,
                clientNonce,
                serverNonce,
                cert,
                time.GetUtcNow().AddSeconds(lifetime));

            // An empty certificate is reported as null to the client, while the session keeps the
            // string exactly as given.
            return new PairStartResponse(
                pairingId,
                serverNonce,
                string.IsNullOrEmpty(cert) ? null : cert,
                lifetime);
        }
    }

    /// <summary>
    /// İstemcinin kanıtını doğrular. Geçerliyse anahtarı ve cihazın hatırlaması
    /// gerekenleri döner. Yanlış kanıt bir deneme hakkı harcar; hak bitince kod
    /// geçersiz olur.
    /// </summary>
    public (Guid Issuer, byte[] Key, string ClientNonce, string ServerNonce, string Cert, DeviceKind? Kind, string? Station) Verify(
        string pairingId,
        string clientProof,
        DeviceKind clientKind = DeviceKind.Desktop)
    {
        Session session;
        string code;
        lock (gate)
        {
            // Expiry uses a strict comparison, so a session is still accepted at exactly
            // ExpiresAt.
            if (!sessions.TryGetValue(pairingId, out session!) || session.ExpiresAt < time.GetUtcNow())
            {
                sessions.Remove(pairingId);
                throw new DomainException("PAIRING_CODE_EXPIRED");
            }

            var current = Current();
            if (current is null || current.Generation != session.Generation)
            {
                throw new DomainException("PAIRING_CODE_EXPIRED");
            }

            // The code is copied under the lock, so the key derivation below can run without
            // holding it.
            code = current.Code;
        }

        var key = PairingProtocol.DeriveKey(code, session.ServerNonce);
        var proofValid = PairingProtocol.VerifyClientProof(
            key, session.ClientNonce, session.ServerNonce, session.Cert, clientProof);

        lock (gate)
        {
            // While the lock was released, the code may have been replaced, revoked or expired, so
            // the generation is checked again before any state changes.
            var current = Current();
            if (current is null || current.Generation != session.Generation)
            {
                CryptographicOperations.ZeroMemory(key);
                throw new DomainException("PAIRING_CODE_EXPIRED");
            }

            // The session is removed whether the proof is right or wrong, so each pairing id
            // allows one proof and a retry needs a new Start.
            sessions.Remove(pairingId);

            if (!proofValid)
            {
                // With MaxAttempts of 3, two wrong proofs leave 1. A third wrong proof leaves 0,
                // which kills the code and makes the exception carry the last-attempt message.
                current.AttemptsLeft--;
                var left = Math.Max(0, current.AttemptsLeft);
                if (left == 0)
                {
                    Kill();
                }

                CryptographicOperations.ZeroMemory(key);
                throw new PairingCodeInvalidException(left);
            }

            // The kind check comes only after a valid proof, and a mismatch neither spends an
            // attempt nor clears the code.
            if (!PairingKindMatches(current.Kind, clientKind))
            {
                CryptographicOperations.ZeroMemory(key);
                // A mismatch occurs only when the code's kind is Desktop, so Kind has a value
                // here.
                throw new PairingKindMismatchException(current.Kind!.Value);
            }

            // A successful pairing consumes the code, and the returned key is not zeroed here.
            Kill();
            return (current.CreatedByUserId, key, session.ClientNonce, session.ServerNonce, session.Cert,
                current.Kind, current.Station);
        }
    }

    /// <summary>
    /// Kasa için üretilmiş kodu yalnız kasa kullanabilir; diğer türler ya da
    /// türü belirtilmemiş kod her istemciye açıktır.
    /// </summary>
    internal static bool PairingKindMatches(DeviceKind? codeKind, DeviceKind clientKind) =>
        codeKind != DeviceKind.Desktop || clientKind == DeviceKind.Desktop;

    /// <summary>
    /// Because this may clear state, callers must hold gate. The check uses &lt;=, so a code
    /// expires at its exact ExpiresAt instant.
    /// </summary>
    private ActiveCode? Current()
    {
        if (active is not null && active.ExpiresAt <= time.GetLocalNow())
        {
            Kill();
        }

        return active;
    }

    private void Kill()
    {
        active = null;
        sessions.Clear();
    }

    private void Sweep()
    {
        var now = time.GetUtcNow();
        // The keys are copied into a list first, because removing entries while enumerating the
        // dictionary itself would throw.
        foreach (var key in sessions.Where(kv => kv.Value.ExpiresAt < now).Select(kv => kv.Key).ToList())
        {
            sessions.Remove(key);
        }
    }

    private sealed class ActiveCode
    {
        public required string Code { get; init; }

        public required Guid Generation { get; init; }

        public required Guid CreatedByUserId { get; init; }

        public required DateTimeOffset ExpiresAt { get; init; }

        /// <summary>Kodun üretildiği cihaz türü; null ⇒ belirtilmemiş.</summary>
        public DeviceKind? Kind { get; init; }

        /// <summary>İsteğe bağlı istasyon adı.</summary>
        public string? Station { get; init; }

        /// <summary>
        /// This is the only mutable member; it is decremented only in Verify under the lock.
        /// </summary>
        public int AttemptsLeft { get; set; }
    }

    private sealed record Session(
        Guid Generation,
        string ClientNonce,
        string ServerNonce,
        string Cert,
        DateTimeOffset ExpiresAt);
}

/// <summary>Kod, türü uymayan bir cihaz tarafından kullanıldı.</summary>
public sealed class PairingKindMismatchException(DeviceKind codeKind)
    : DomainException(ErrorCodes.PairingKindMismatch, codeKind)
{
    public DeviceKind CodeKind { get; } = codeKind;
}

/// <summary>Yanlış eşleştirme kanıtı; kalan deneme sayısını taşır.</summary>
public sealed class PairingCodeInvalidException(int remainingAttempts) : DomainException(
    remainingAttempts <= 0
        ? DomainMessages.Get("PAIRING_CODE_INVALID_LAST")
        : DomainMessages.Format("PAIRING_CODE_INVALID", remainingAttempts))
{
    public int RemainingAttempts => remainingAttempts;

    /// <summary>
    /// The text is rebuilt from RemainingAttempts on each read, and any value of 0 or less selects
    /// the last-attempt message.
    /// </summary>
    public override string Message =>
        RemainingAttempts <= 0
            ? DomainMessages.Get("PAIRING_CODE_INVALID_LAST")
            : DomainMessages.Format("PAIRING_CODE_INVALID", RemainingAttempts);
}
