/*
 * Holds the Turkish wording of the reservation screens as constants and turns reservation data
 * into display text. PhaseText and PhaseTag check the status first and look at the hold phase only
 * when the reservation has not arrived, no-showed or been cancelled. PhaseTag shows an Overdue
 * phase as the open tag, while PhaseText gives it its own sentence. TryParseTime and FormatTime
 * convert between typed text and TimeOnly, Step moves a time in minutes inside the day, and
 * DayText formats dates with the Money.Turkish culture, prefixing today and tomorrow.
 */
namespace Galvotec.Pos.Desktop.Domain;

using System.Globalization;
using Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Pure text rules of the reservation screens, shared by every surface that shows or edits
/// one, so the Türkçe wording and the 24-hour time rules exist exactly once.
/// </summary>
public static class ReservationTexts
{
    public const string ListTitle = "Rezervasyonlar";
    public const string NewTitle = "Yeni rezervasyon";
    public const string EditTitle = "Rezervasyonu düzenle";
    public const string NewButton = "Yeni rezervasyon";
    public const string Today = "Bugün";
    public const string Tomorrow = "Yarın";
    public const string DateLabel = "Tarih";
    public const string TimeLabel = "Saat";
    public const string NameLabel = "Müşteri adı";
    public const string PhoneLabel = "Telefon (isteğe bağlı)";
    public const string PartyLabel = "Kişi sayısı";
    public const string TableLabel = "Masa (bu saatte uygun olanlar)";
    public const string NoTable = "Masa sonra seçilecek";
    public const string NoTableHint = "Masa seçmeden de kaydedebilirsiniz; seçili masaya yeniden dokunmak seçimi kaldırır.";
    public const string ListHint = "Satıra dokunarak rezervasyonu düzenleyin; müşteri gelince \"Geldi\" deyin.";
    /// <summary>
    /// Composite format with two positional placeholders, {0} before "saatinde" and {1} inside the
    /// parentheses; string.Format throws if a caller passes fewer than two arguments.
    /// </summary>
    public const string LeadSummaryFormat = "Masa {0} saatinde Rezerve görünecek ({1} önce).";
    /// <summary>
    /// The variant with a single placeholder, for the lead text alone; a value such as LeadText(30)
    /// fits it.
    /// </summary>
    public const string LeadSummaryNoTime = "Masa, rezervasyon saatinden {0} önce Rezerve görünecek.";
    public const string NoteLabel = "Not";
    public const string LeadLabel = "Masa, rezervasyon saatinden kaç saat önce rezerve görünsün?";
    public const string LeadHint = "Süre gelene kadar masa normal (boş/dolu) görünür ve kullanılabilir; süre gelince salonda Rezerve olur.";
    public const string Custom = "Özel";
    public const string CustomMinutes = "dakika";
    public const string Save = "Kaydet";
    public const string Close = "Kapat";
    public const string Arrived = "Geldi";
    public const string NoShow = "Gelmedi";
    public const string CancelReservation = "Rezervasyonu iptal et";
    public const string CancelShort = "İptal et";
    public const string ConfirmCancel = "Bu rezervasyon iptal edilsin mi?";
    public const string Empty = "Bu gün için rezervasyon yok.";
    public const string NameRequired = "Müşteri adını yazın.";
    public const string TimeInvalid = "Saati 20:30 gibi yazın ya da düğmelerden seçin.";
    public const string PastTime = "Rezervasyon saati geçmişte olamaz.";
    /// <summary>
    /// The 0 and 720 minute bounds in this message match the range AdminDefaultLeadHint states, so
    /// change both texts together.
    /// </summary>
    public const string LeadInvalid = "Kilit süresi 0 ile 720 dakika arasında olmalıdır.";
    public const string TableBusyAt = "Bu saatte dolu";
    public const string Upcoming = "Yaklaşan";
    /// <summary>
    /// Two placeholders; the apostrophe before "da" is an ordinary character in composite
    /// formatting, not an escape, so it prints as written.
    /// </summary>
    public const string ReservedWarningFormat = "Bu masa {0}'da {1} adına rezerve, yine de açılsın mı?";
    /// <summary>
    /// Three placeholders, {0}, {1} and {2}, each used once.
    /// </summary>
    public const string ReservedWarningBusyFormat = "{0}'in {1} rezervasyonu var ({2}), şu an dolu.";
    public const string ApprovalAction = "Rezervasyonlu masayı aç";
    public const string AlertBand = "Rezervasyon uyarısı";
    public const string AdminTitle = "Rezervasyon";
    public const string AdminIntro =
        "Rezervasyon kaydedilince masa kilitlenmez; aşağıdaki süre kala salonda kendiliğinden Rezerve olur. "
        + "Masa o sırada doluysa kasada uyarı çıkar.";
    public const string AdminDefaultLead = "Varsayılan: masa kaç dakika önce rezerve görünsün";
    public const string AdminDefaultLeadHint = "Her rezervasyonda ayrıca değiştirilebilir (0–720 dakika).";
    public const string AdminGrace = "Gelmedi bekleme süresi (dakika)";
    public const string AdminGraceHint = "Rezervasyon saatinden bu kadar sonra müşteri gelmediyse masa serbest kalır ve \"Gelmedi\" önerilir (5–240).";
    public const string AdminDuration = "Masa tutma süresi (dakika)";
    public const string AdminDurationHint = "Aynı masaya bu süreden yakın iki rezervasyon alınmaz (15–480).";
    /// <summary>
    /// These bounds, 5–240 and 15–480, repeat the ranges stated in AdminGraceHint and
    /// AdminDurationHint.
    /// </summary>
    public const string GraceInvalid = "Gelmedi bekleme süresi 5 ile 240 dakika arasında olmalıdır.";
    public const string DurationInvalid = "Masa tutma süresi 15 ile 480 dakika arasında olmalıdır.";
    public const string TileBadgeFormat = "{0} rezervasyon · {1}";
    /// <summary>
    /// One placeholder for the legacy note; the two newline escapes leave a blank line before the
    /// instruction.
    /// </summary>
    public const string LegacyNoteFormat = "Eski usul rezervasyon notu: {0}\n\nBu kayıt düzenlenemez. Değiştirmek için rezervasyonu kaldırıp \"Rezervasyonlar\" ekranından yenisini açın.";

    /// <summary>The phase text for a reservation's end state or its live hold state.</summary>
    public static string PhaseText(ReservationStatus status, ReservationPhase phase) =>
        status switch
        {
            ReservationStatus.Arrived => "Geldi",
            ReservationStatus.NoShow => "Gelmedi",
            ReservationStatus.Cancelled => "İptal edildi",
            _ => phase switch
            {
                ReservationPhase.Overdue => "Süresi doldu — masa serbest",
                ReservationPhase.Locked => "Masa tutuluyor",
                _ => "Masa şu an normal çalışıyor",
            },
        };

    /// <summary>The short phase word for a surface's badge or tag.</summary>
    public static string PhaseTag(ReservationStatus status, ReservationPhase phase) =>
        status switch
        {
            ReservationStatus.Arrived => "Geldi",
            ReservationStatus.NoShow => "Gelmedi",
            ReservationStatus.Cancelled => "İptal",
            _ => phase == ReservationPhase.Locked ? "Rezerve" : "Açık",
        };

    /// <summary>
    /// Parses a TR 24-hour wall time, accepting the slips a busy employee types: "2030",
    /// "20.30", "20 30", "9:05", "930" and a bare "9" (the hour). Never accepts
    /// out-of-range parts.
    /// </summary>
    public static bool TryParseTime(string? text, out TimeOnly time)
    {
        // Reset first, so every false return leaves time at the default 00:00.
        time = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Every dot and space becomes a colon, so "20.30" and "20 30" both read as "20:30"; mixed
        // separators such as "20 .30" produce extra colons and fail at the split.
        var normalized = text.Trim().Replace('.', ':').Replace(' ', ':');
        // Only colon-free input is reshaped: "930" becomes "9:30", "2030" becomes "20:30" and "9"
        // becomes "9:00". Five or more digits, or any non-digit, pass through unchanged and fail
        // below.
        if (!normalized.Contains(':'))
        {
            // A bare 3–4 digit reading is hour + minutes; a one or two digit reading is the whole hour.
            if (normalized.Length is 3 or 4 && normalized.All(char.IsAsciiDigit))
                normalized = normalized[..^2] + ':' + normalized[^2..];
            else if (normalized.Length is 1 or 2 && normalized.All(char.IsAsciiDigit))
                normalized += ":00";
        }
        var parts = normalized.Split(':');
        // NumberStyles.None refuses signs and whitespace, and an empty part such as the minute of
        // "20:" fails to parse. "24:00" and "9:60" parse but fail the range check, while "9:5" is
        // accepted as 09:05.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minute)
            || hour is < 0 or > 23 || minute is < 0 or > 59)
            return false;
        time = new TimeOnly(hour, minute);
        return true;
    }

    /// <summary>The wall time as two zero-padded digits.</summary>
    public static string FormatTime(TimeOnly t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Steps a time by whole minutes, held inside the business day (00:00–23:45).</summary>
    public static TimeOnly Step(TimeOnly t, int minutes)
    {
        // Counts whole minutes from midnight and drops any seconds of t; the upper bound is
        // 23*60+45 = 1425. For example, Step(23:30, 30) gives 1440, clamped to 1425 (23:45), and
        // Step(00:10, -30) gives -20, clamped to 00:00.
        var total = Math.Clamp(t.Hour * 60 + t.Minute + minutes, 0, 23 * 60 + 45);
        return new TimeOnly(total / 60, total % 60);
    }

    /// <summary>The day a booking falls on, in the business wording the whole app uses.</summary>
    public static string DayText(DateOnly d, DateOnly today) =>
        d == today ? Today + " · " + d.ToString("dd MMMM", Money.Turkish)
        : d == today.AddDays(1) ? Tomorrow + " · " + d.ToString("dd MMMM", Money.Turkish)
        : d.ToString("dd MMMM dddd", Money.Turkish);

    /// <summary>The hold lead as business language, e.g. "30 dakika", "2 saat 30 dakika".</summary>
    public static string LeadText(int minutes) => ReservationTiming.LeadText(minutes);
}
