using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotec.Pos.Desktop.Services.Sound;

public readonly record struct DuePlay(SoundChannel Channel, bool IsReminder);

/// <summary>
/// Saf planlama mantığı — WPF/ses bağımlılığı yok, tam birim testlenir.
/// Geciktirilmiş sipariş uyarıları (order/online): hatırlatmalar + repeat döngüsü.
/// </summary>
public sealed class OrderAlertScheduler
{
    /// <summary>Çok eski aktif uyarılar watchdog döngüsü dolmadan temizlenir (güvenlik kilidi).</summary>
    public static readonly TimeSpan MaxAlertAge = TimeSpan.FromMinutes(15);

    /// <summary>AcceptBy geçtikten sonra izin verilen ek tolerans (zaman sürüklenmesi için).</summary>
    public static readonly TimeSpan AcceptByGrace = TimeSpan.FromMinutes(1);

    /// <summary>Mute süresi bu tarihe kadar aktif; <see langword="null"/> mute yok.</summary>
    public DateTimeOffset? MutedUntil { get; set; }

    private sealed class AlertState
    {
        public required Guid Key { get; init; }
        public required SoundChannel Channel { get; init; }
        public required DateTimeOffset AddedAt { get; init; }
        public required bool Repeat { get; init; }
        public DateTimeOffset? AcceptBy { get; init; }
        public DateTimeOffset NextAt { get; set; }
        /// <summary>
        /// Plays starts at 0, and 0 marks an alert that has not played yet; the sweep relies on
        /// this.
        /// </summary>
        public int Plays { get; set; }
    }

    private readonly Dictionary<Guid, AlertState> _alerts = new();

    public int Count => _alerts.Count;

    /// <summary>Verilen anahtarlı (siparişine göre) aktif uyarı var mı.</summary>
    public bool Contains(Guid key) => _alerts.ContainsKey(key);

    /// <summary>Şu anki aktif uyarı anahtarları.</summary>
    public IReadOnlyCollection<Guid> Keys => _alerts.Keys.ToList();

    /// <summary>Verilen anahtarın şu ana kadar kaç defa çalınmış olduğu. Aktif değilse (auto-kapandı veya hiç eklenmemiş) 0.</summary>
    public int PlayCount(Guid key) => _alerts.TryGetValue(key, out var s) ? s.Plays : 0;

    /// <summary>Anahtar zaten aktifse false (ikinci bir kayıt açmaz — peşi sıra SignalR event gelse buna düşebilir).</summary>
    public bool Add(Guid key, SoundChannel channel, DateTimeOffset now, bool repeat, DateTimeOffset? acceptBy = null)
    {
        // A duplicate key leaves the existing state untouched, including its Plays and NextAt.
        if (_alerts.ContainsKey(key)) return false;
        _alerts[key] = new AlertState
        {
            Key = key, Channel = channel, AddedAt = now, Repeat = repeat, AcceptBy = acceptBy,
            NextAt = now,
        };
        return true;
    }

    public bool Remove(Guid key) => _alerts.Remove(key);
    public void Clear() => _alerts.Clear();

    public bool IsMuted(DateTimeOffset now) => MutedUntil is { } until && until > now;

    /// <summary>
    /// <paramref name="now"/> anında çalması gereken (zamanı gelmiş) uyarıları döndürür;
    /// her çağrı her birini bir adım ilerletir. Aynı kanaldan birden fazla uyarı varsa tek çağrı döner;
    /// içlerinden biri ilk kez çalıyorsa <see cref="DuePlay.IsReminder"/> false olur.
    /// </summary>
    public IReadOnlyList<DuePlay> TakeDue(DateTimeOffset now, SoundSettings settings, bool quietTime)
    {
        // 1) Kendi içinde temizlik: çok yaşlanmış veya AcceptBy+tolerans geçmiş uyarıları sil
        //    (Plays>0 şartı — henüz hiç çalmamış bir uyarı yanlışlıkla silinmesin)
        var stale = _alerts.Values
            .Where(a => a.Plays > 0 && (now - a.AddedAt > MaxAlertAge || (a.AcceptBy is { } ab && now > ab + AcceptByGrace)))
            .Select(a => a.Key).ToList();
        // The sweep runs before the mute and enabled checks, so expired alerts are dropped even
        // while muted. An alert with Plays 0 is never swept, however old.
        foreach (var key in stale) _alerts.Remove(key);

        // 2) Mute süresi dolmuşsa null'a çek
        if (MutedUntil is { } until && until <= now) MutedUntil = null;

        // While disabled or muted, nothing is advanced. Due alerts keep their NextAt and all play
        // on the first call after the mute ends.
        if (!settings.Enabled || IsMuted(now)) return Array.Empty<DuePlay>();

        // Ordering by AddedAt makes the oldest alert on a channel claim the merged slot first.
        var due = _alerts.Values.Where(a => a.NextAt <= now).OrderBy(a => a.AddedAt).ToList();
        var plays = new List<DuePlay>();
        foreach (var a in due)
        {
            var wasFirstPlay = a.Plays == 0;
            a.Plays++;
            // Once quiet hours apply in SingleRepeat mode, an alert stops after its second play:
            // the first play and one reminder, then no more repeats.
            var reschedule = a.Repeat && settings.RepeatEnabled && !(quietTime && settings.QuietMode == QuietHoursMode.SingleRepeat && a.Plays >= 2);
            // A non-repeating alert gets NextAt = MaxValue, so it never plays again. It stays in
            // the map until the stale sweep or Remove drops it. Example: interval 30s, now
            // 10:00:00 gives next play 10:00:30.
            a.NextAt = reschedule ? now + settings.RepeatInterval : DateTimeOffset.MaxValue;

            // Alerts on the same channel merge into one DuePlay, but each one still counts its
            // play and is rescheduled.
            var existingIdx = plays.FindIndex(p => p.Channel == a.Channel);
            if (existingIdx < 0)
            {
                plays.Add(new DuePlay(a.Channel, IsReminder: !wasFirstPlay));
            }
            else if (wasFirstPlay)
            {
                // İlk kez çalan uyarı, aynı kanalda daha önce eklenmiş hatırlatmaya tercih edilir
                plays[existingIdx] = plays[existingIdx] with { IsReminder = false };
            }
        }
        return plays;
    }
}
