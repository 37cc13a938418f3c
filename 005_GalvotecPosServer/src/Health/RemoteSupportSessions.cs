using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Sync;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Uzak destek oturumları. Her oturum `ApprovedBy` ile kaydedilir. Süre
/// 15-120 dakika arasına sıkıştırılır. Bellekte tutulur; en fazla 20 kayıt,
/// en yeni başta.
/// </summary>
public sealed class RemoteSupportSessions
{
    /// <summary>
    /// The session list, the Version and SentVersion counters and the mutable Session fields are
    /// only read or written under _gate.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Newest first, capped at 20, so when one session is open it is the first open entry, and the
    /// oldest sessions drop off the end.
    /// </summary>
    private readonly List<Session> _all = []; // yeni önce

    /// <summary>
    /// Oturum değiştiğinde (açıldı/değişti/sonlandı) tetiklenir — oturum
    /// kimliği ile.
    /// </summary>
    public event Action<Guid>? Changed;

    public RemoteSupportSessions(TimeProvider time) => _time = time;

    /// <summary>
    /// Bağlantı kimliği: 6-16 ASCII harf/rakam.
    /// </summary>
    public static bool IsValidConnectionId(string? s) =>
        s is { Length: >= 6 and <= 16 } && s.All(char.IsAsciiLetterOrDigit);

    public static bool IsValidPassword(string? s) =>
        s is { Length: >= 6 and <= 32 } && s.All(char.IsAsciiLetterOrDigit);

    /// <param name="kod16Destek">true → <b>Galvotec.Destek</b> yolu: onay kodu
    /// üretilmez; bağlantı kimliği ve şifre sonradan
    /// <see cref="SetConnection"/> ile atanır.</param>
    /// <exception cref="ArgumentException">Personel adı geçersiz.</exception>
    public (Session Session, string Code, Session? Replaced) Start(
        string staffName, int minutes, string? approvedBy, string? note,
        bool kod16Destek = false)
    {
        // A blank or null name becomes a placeholder; any other name must still be 2-60 characters
        // after trimming.
        var name = (staffName ?? "").Trim();
        if (name.Length == 0)
            name = "Belirtilmedi";
        if (name.Length < 2 || name.Length > 60)
            throw new ArgumentException(
                "Personel adı 2-60 karakter olmalı.");

        var now = _time.GetUtcNow();
        // A six-digit code keeps its leading zeros, so 42 becomes "000042". No code is made for
        // kod16Destek sessions, and Code in the result is null for them.
        var code = kod16Destek
            ? null
            : System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000)
                .ToString("D6");
        // Only the first 8 hex characters of the code's SHA-256 are kept; the code itself goes
        // back to the caller once and is not stored. Minutes outside 15-120 are clamped, so 5
        // gives 15 and 500 gives 120. A note is trimmed and cut to 300 characters.
        var session = new Session(
            Id: Guid.NewGuid(),
            StaffName: name,
            ApprovedBy: approvedBy,
            StartedAt: now,
            ExpiresAt: now.AddMinutes(Math.Clamp(minutes, 15, 120)),
            Note: string.IsNullOrWhiteSpace(note)
                ? null
                : (note.Trim().Length > 300 ? note.Trim()[..300] : note.Trim()),
            CodeHash: code is null
                ? null
                : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(code)))[..8],
            Kod16Destek: kod16Destek) { Version = 1 };

        Session? replaced;
        // Finding the open session, closing it and inserting the new one happen in one lock, so
        // two calls at once cannot leave two sessions open.
        lock (_gate)
        {
            // oturumlar birbirini boğmaz — yenisi açılınca aktif
            // (varsa) hemen kapanır
            replaced = _all.FirstOrDefault(s => s.IsOpen(now));
            if (replaced is not null)
                Close(replaced, now, "Yeni oturum açıldı");
            _all.Insert(0, session);
            if (_all.Count > 20)
                _all.RemoveRange(20, _all.Count - 20);
        }
        // Handlers run outside the lock, so a handler that calls back into this class cannot
        // deadlock on _gate. The replaced session is reported before the new one.
        if (replaced is not null) Changed?.Invoke(replaced.Id);
        Changed?.Invoke(session.Id);
        return (session, code, replaced);
    }

    /// <summary>
    /// Bağlantı kimliği + şifre açık bir Galvotec.Destek oturumuna atanır.
    /// Oturum yoksa/kapandıysa null.
    /// </summary>
    public Session? SetConnection(Guid id, string connectionId, string? password)
    {
        if (!IsValidConnectionId(connectionId))
            throw new ArgumentException("Kullanıcı kimliği 6-16 harf/rakam olmalı.");
        if (!IsValidPassword(password))
            throw new ArgumentException("Şifre 6-32 harf/rakam olmalı.");

        var now = _time.GetUtcNow();
        Session? s;
        lock (_gate)
        {
            s = _all.FirstOrDefault(x => x.Id == id);
            // A connection can be set only on an open kod16Destek session. Unknown, closed or
            // expired ids return null rather than throwing.
            if (s is null || !s.IsOpen(now) || !s.Kod16Destek) return null;
            s.ConnectionId = connectionId;
            s.Password = password;
            // Each change raises Version, so the cloud bridge sees a newer revision to send.
            s.Version++;
        }
        Changed?.Invoke(id);
        return s;
    }

    /// <summary>Oturumu şimdi sonlandırır.</summary>
    public Session? End(Guid id, string reason)
    {
        var now = _time.GetUtcNow();
        Session? s;
        lock (_gate)
        {
            s = _all.FirstOrDefault(x => x.Id == id);
            // Ending twice returns null the second time, and no event fires.
            if (s is null || s.EndedAt is not null) return null;
            // If the session had already expired but was not yet closed, EndedAt is set to the
            // expiry time, not the later "now".
            Close(s, now < s.ExpiresAt ? now : s.ExpiresAt, reason);
        }
        Changed?.Invoke(id);
        return s;
    }

    /// <summary>Süresi dolmuş aktif oturumları kapatır (arka plan tick'i).</summary>
    public IReadOnlyList<Session> ExpireDue()
    {
        var now = _time.GetUtcNow();
        List<Session> done;
        lock (_gate)
        {
            // The list is copied before closing, because Close changes EndedAt, which the Where
            // filter reads.
            done = _all.Where(s => s.EndedAt is null && s.ExpiresAt <= now).ToList();
            foreach (var s in done)
                Close(s, s.ExpiresAt, "Süre doldu");
        }
        foreach (var s in done) Changed?.Invoke(s.Id);
        return done;
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private static void Close(Session s, DateTimeOffset at, string reason)
    {
        s.EndedAt = at;
        s.EndReason = reason;
        // Dropping the password here means an ended session never sends it to the cloud again.
        s.Password = null; // kapanan oturum şifresi tutulmaz
        s.Version++;
    }

    public IReadOnlyList<Session> List()
    {
        // This returns a copy of the list, but the Session objects are shared and still change
        // under the lock.
        lock (_gate) return _all.ToList();
    }

    // ---- Galvotec.Destek köprüsü: oturum durumunu buluta taşı ----

    /// <summary>
    /// Bu Galvotec.Destek oturumunun buluta henüz iletilmemiş sürümü.
    /// Oturum yoksa/Galvotec.Destek değilse/iletilmiş sürüm güncelse null.
    /// Kapanmış oturumda şifre gönderilmez.
    /// </summary>
    internal (SupportRequestReportDto Dto, int Revision)? BuildLinkAgent(Guid id)
    {
        SupportRequestReportDto? dto = null;
        int rev = 0;
        lock (_gate)
        {
            var s = _all.FirstOrDefault(x => x.Id == id);
            // Returns null when the cloud has already acknowledged the current Version, so nothing
            // is sent twice.
            if (s is null || !s.Kod16Destek || s.SentVersion >= s.Version) return null;
            var open = s.EndedAt is null;
            // Şifre yalnız oturum açıkken gönderilir.
            dto = new SupportRequestReportDto
            {
                SessionId = s.Id,
                State = open ? "active" : "ended",
                Problem = s.Note,
                ConnectionId = s.ConnectionId,
                Password = open ? s.Password : null,
                StartedAt = s.StartedAt,
                ExpiresAt = s.ExpiresAt,
                EndedAt = s.EndedAt,
                EndReason = s.EndReason
            };
            // The revision is captured with the DTO, so a later acknowledgement names exactly the
            // state that was sent.
            rev = s.Version;
        }
        return (dto, rev);
    }

    internal void SyncApply(Guid id, int rev, string state)
    {
        lock (_gate)
        {
            var s = _all.FirstOrDefault(x => x.Id == id);
            if (s is null) return;
            // SentVersion only rises. A late acknowledgement of an older revision cannot lower it.
            if (state == SyncOutboxStates.Acked && rev > s.SentVersion) s.SentVersion = rev;
            // An acknowledgement for an older revision still leaves Pending while a newer Version
            // is unsent.
            s.CloudState = state == SyncOutboxStates.Acked && s.SentVersion < s.Version
                ? SyncOutboxStates.Pending
                : state; // son sürüm iletilene kadar 'pending'
        }
    }

    /// <summary>Buluta henüz iletilmemiş Galvotec.Destek oturumları.</summary>
    internal IReadOnlyList<Guid> UnsentLinkAgent()
    {
        lock (_gate)
        {
            return _all
                .Where(s => s.Kod16Destek && s.SentVersion < s.Version)
                .Select(s => s.Id)
                .ToList();
        }
    }

    /// <summary>
    /// ConsentCode is filled only when the caller passes the code, which is only available in the
    /// Start result.
    /// </summary>
    public RemoteSupportSessionDto ToDto(Session s, string? code = null) => new()
    {
        Id = s.Id,
        ConsentCode = code, // SADECE verildiği yanıtta; aksi hâlde null
        StaffName = s.StaffName,
        ApprovedBy = s.ApprovedBy,
        StartedAt = s.StartedAt,
        ExpiresAt = s.ExpiresAt,
        EndedAt = s.EndedAt,
        Note = s.Note,
        IsActive = s.IsOpen(_time.GetUtcNow()),
        Mode = s.Kod16Destek ? "galvotec" : "remote",
        ConnectionId = s.ConnectionId,
        CloudState = s.Kod16Destek ? s.CloudState : null
    };

    /// <param name="CodeHash">Onay kodunun kanıtı — KODU DEĞİL,
    /// SHA256 hash'inin ilk 8 hex'i.</param>
    public sealed record Session(
        Guid Id, string StaffName, string? ApprovedBy,
        DateTimeOffset StartedAt, DateTimeOffset ExpiresAt, string? Note,
        string? CodeHash, bool Kod16Destek)
    {
        public DateTimeOffset? EndedAt { get; set; }
        public string? EndReason { get; set; }

        /// <summary>SetConnection ile atanan bağlantı kimliği.</summary>
        public string? ConnectionId { get; set; }
        internal string? Password { get; set; }

        /// <summary>
        /// Buluta gidiş (outbox) durumu.
        /// </summary>
        public string CloudState { get; set; } = SyncOutboxStates.Pending;

        /// <summary>
        /// Oturum sürümü — her değişiklik artırır. SentVersion, bulutun
        /// onayladığı en yüksek sürümdür; eski onay yeni sürümü geçersiz kılmaz.
        /// </summary>
        internal int Version { get; set; }
        internal int SentVersion { get; set; }

        /// <summary>
        /// A session stops counting as open at its ExpiresAt even before ExpireDue closes it.
        /// </summary>
        public bool IsOpen(DateTimeOffset now) => EndedAt is null && ExpiresAt > now;
    }
}
