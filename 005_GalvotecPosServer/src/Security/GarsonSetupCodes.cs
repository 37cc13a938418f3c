using System.Security.Cryptography;
using Galvotec.Pos.Contracts.Pairing;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Sunucunun ürettiği, istemcinin okuttuğu kurulum kodlarının hafızadaki hali. Bir kod ilk
/// onaylandıktan sonra <see cref="ReuseWindow"/> içinde yeniden onaylanabilir. Bkz.
/// <see cref="GarsonSetupCode.Lifetime"/>.
/// </summary>
public sealed class GarsonSetupCodes
{
    /// <summary>
    /// İlk onaydan itibaren aynı kodun yeniden onaylanabildiği süre.
    /// </summary>
    public static readonly TimeSpan ReuseWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Counted per client key inside a fixed one-minute window that starts at the first attempt.
    /// </summary>
    public const int ConfirmPerMinute = 10;

    private readonly Lock _lock = new();
    private readonly Dictionary<ushort, Entry> _codes = [];
    private readonly Dictionary<string, (DateTimeOffset Last, int Count)> _attempts = [];
    private readonly TimeProvider _time;

    public GarsonSetupCodes(TimeProvider time) => _time = time;

    /// <summary>Süresi dolmuş kodları atar, yeni bir kod üretip hafızaya koyar ve kodlanmış
    /// halini son kullanma anıyla birlikte döndürür.</summary>
    public (string encoded, DateTimeOffset expiresAt) Create(
        System.Net.IPAddress lanAddress, string spkiBase64, SetupApp app = SetupApp.Garson)
    {
        DateTimeOffset now = _time.GetUtcNow();
        DateTimeOffset expiresAt = now + GarsonSetupCode.Lifetime;
        lock (_lock)
        {
            // Expired entries are removed only here, when a new code is made, so confirmed codes
            // stay in memory until the next Create.
            foreach (ushort key in _codes.Where(x => x.Value.ExpiresAt <= now).Select(x => x.Key).ToList())
                _codes.Remove(key);
            // 15 bitlik rastgele değer bir bit sola kaydırılır; en düşük bit uygulamayı taşır.
            ushort nonce;
            // GetInt32 gives 0..0x7FFF; shifted left that is an even number up to 0xFFFE, and the
            // app value goes in bit 0. With app 1 and random 0x1234 the nonce is 0x2469. This
            // assumes the app value is 0 or 1.
            do { nonce = (ushort)((RandomNumberGenerator.GetInt32(0, 0x8000) << 1) | (int)app); }
            while (_codes.ContainsKey(nonce));
            _codes[nonce] = new Entry(expiresAt, null, app);
            // Only the last byte of the address is encoded, so GetAddressBytes must return at
            // least four bytes.
            return (GarsonSetupCode.Encode(lanAddress.GetAddressBytes()[3], nonce, spkiBase64), expiresAt);
        }
    }

    /// <summary>Genel istemci anahtarıyla onaylar; yalnız onaylandıysa <c>true</c> döner.</summary>
    public bool Confirm(string nonceHex, SetupApp app = SetupApp.Garson) =>
        Confirm(nonceHex, AuthConstants.UnknownAddress, app) == ConfirmResult.Confirmed;

    /// <summary>İstemcinin okuttuğu <paramref name="nonceHex"/>'in geçerli olduğunu doğrular ve
    /// ilk onayın zamanını kaydeder. Daha önce onaylanmış bir kod yalnız <see cref="ReuseWindow"/>
    /// içinde yeniden onaylanır. <paramref name="client"/> yalnızca deneme sınırı için
    /// kullanılan kaynak anahtarıdır.</summary>
    public ConfirmResult Confirm(string nonceHex, string client,
        SetupApp app = SetupApp.Garson)
    {
        DateTimeOffset now = _time.GetUtcNow();
        lock (_lock)
        {
            // Checked before the code is parsed, so malformed input also uses up the client's
            // attempts.
            if (!AcceptAttempt(client, now)) return ConfirmResult.Limited;

            // An expired code that was confirmed before passes this check, so the reuse window can
            // extend past its expiry.
            if (nonceHex is not { Length: 4 } ||
                !ushort.TryParse(nonceHex, System.Globalization.NumberStyles.HexNumber, null, out ushort nonce) ||
                !_codes.TryGetValue(nonce, out Entry? entry) || entry.App != app ||
                (entry.ExpiresAt <= now && entry.FirstUse is null))
                return ConfirmResult.Unknown;

            // Later confirmations inside ReuseWindow succeed without changing FirstUse, so the
            // window is measured from the first confirmation.
            if (entry.FirstUse is not null)
                return now - entry.FirstUse.Value <= ReuseWindow ? ConfirmResult.Confirmed : ConfirmResult.AlreadyUsed;

            _codes[nonce] = entry with { FirstUse = now };
            return ConfirmResult.Confirmed;
        }
    }

    // İstemci başına dakikada en fazla ConfirmPerMinute deneme; kayıt sayısı büyüyünce
    // süresi geçmiş pencereler atılır.
    private bool AcceptAttempt(string client, DateTimeOffset now)
    {
        // Pruning runs only above 4096 entries and keeps windows younger than a minute, so the
        // table can still grow under many active clients.
        if (_attempts.Count > 4096)
        {
            foreach (string key in _attempts.Where(x => now - x.Value.Last >= TimeSpan.FromMinutes(1)).Select(x => x.Key).ToList())
                _attempts.Remove(key);
        }

        (DateTimeOffset window, int count) = _attempts.GetValueOrDefault(client);
        // For a new client the default time is far in the past, so the window starts now.
        if (now - window >= TimeSpan.FromMinutes(1)) { window = now; count = 0; }
        if (count >= ConfirmPerMinute) return false;

        _attempts[client] = (window, count + 1);
        return true;
    }

    private sealed record Entry(DateTimeOffset ExpiresAt, DateTimeOffset? FirstUse, SetupApp App);
}

public sealed class IpThrottle
{
    private const int MaxAttempts = 10;
    private static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);

    private readonly TimeProvider _time;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, State> _buckets = new();

    public IpThrottle(TimeProvider time) => _time = time;

    /// <summary>Ardışık <see cref="MaxAttempts"/> başarısızlıktan sonra, kilit süresince
    /// denemeye kapanır.</summary>
    public void EnsureCanAttempt(string key)
    {
        if (!_buckets.TryGetValue(key, out State? state)) return;
        // State is locked because RegisterFailure changes the same object from other requests.
        lock (state) AttemptThrottle.EnsureCanAttempt(state.LockedUntil, state.BackoffUntil, _time.GetUtcNow());
    }

    public void RegisterFailure(string key)
    {
        State state = _buckets.GetOrAdd(key, _ => new State());
        DateTimeOffset now = _time.GetUtcNow();
        lock (state)
        {
            state.Failures++;
            // On the tenth straight failure the lock replaces backoff and the count starts again
            // at zero, so the next run of failures builds up from the start.
            if (state.Failures >= MaxAttempts)
            {
                state.LockedUntil = now.Add(LockDuration);
                state.BackoffUntil = null;
                state.Failures = 0;
            }
            else
            {
                TimeSpan delay = AttemptThrottle.DelayAfter(state.Failures);
                state.BackoffUntil = delay > TimeSpan.Zero ? now.Add(delay) : null;
            }
        }
    }

    /// <summary>
    /// Removing the key clears any lock too, so one success ends the lockout before its 15 minutes
    /// run out.
    /// </summary>
    public void RegisterSuccess(string key) => _buckets.TryRemove(key, out _);

    public static string KeyFor(Microsoft.AspNetCore.Http.HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? AuthConstants.UnknownAddress;

    private sealed class State
    {
        public int Failures;
        public DateTimeOffset? BackoffUntil;
        public DateTimeOffset? LockedUntil;
    }
}
