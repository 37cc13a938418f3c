/*
 * Builds the screen and receipt strings for time-based table rental: fixed labels plus helpers
 * that format unit names, elapsed durations, charge lines, payment-screen summaries and a settings
 * preview. Summary and Example both take the billable unit count from the charge's Units method
 * and multiply it by a price. The totals shown here therefore follow that method's rounding,
 * tolerance and minimum rules rather than repeating them. Duration truncates to whole minutes.
 * Example pins its start time so the preview is stable.
 */
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Masa kirasının ekranda ve adisyonda görünen metinleri.
/// </summary>
public static class TimeChargeTexts
{
    public const string SectionTitle = "Masa kirası (saatlik ücret)";
    public const string FeatureToggle = "Masa kirası kullan";
    public const string FeatureHint = "Masa, loca, bilardo, oyun ya da toplantı odası gibi alanlar için yiyecek-içecekten ayrı, süreye bağlı ücret. Kapalıyken hiçbir ekranda görünmez.";
    public const string FeatureOn = "Masa kirası açıldı. Salon ya da masa seçip ücret ürününü bağlayın.";
    public const string FeatureOff = "Masa kirası kapatıldı.";
    public const string Enable = "Bu salondaki masalara kira uygula";
    public const string RuleHint = "Birim, tolerans, en az süre ve otomatik başlatma bu salonun tüm kiralı masaları için geçerlidir.";
    public const string TablesTitle = "Masa bazında";
    public const string Inherit = "Salon ayarı";
    public const string TableOff = "Kira yok";
    public const string TableSaved = "{0}: masa kirası kaydedildi.";
    public const string Hint = "Yiyecek-içecekten ayrı, adisyona \"Ürün — 3 saat × 200 ₺\" satırı olarak düşer. Ücret, KDV ve fişteki ad seçilen üründen gelir; fiyatı menüden değiştirin.";
    public const string Product = "Ücret ürünü";
    public const string ProductEmpty = "Önce menüde bir ücret ürünü açın (ör. \"Masa kirası\", \"Bilardo masası\", 200 ₺).";
    public const string Unit = "Birim";
    public const string Tolerance = "Tolerans (dk)";
    public const string ToleranceHint = "0 = birimi 1 dakika bile aşan, bir sonraki birimin tamamını öder.";
    public const string Minimum = "En az (birim)";
    public const string AutoStart = "Masa açılınca süre kendiliğinden başlasın";
    public const string SaveSettings = "Salon kirasını kaydet";
    public const string Saved = "Masa kirası kaydedildi.";
    public const string Disabled = "Bu salonda masa kirası kapatıldı.";
    public const string ProductRequired = "Ücret ürününü seçin.";
    public const string NumbersInvalid = "Tolerans birimden küçük, en az birim 1–24 olmalı.";
    public const string Start = "Süreyi başlat";
    public const string Pause = "Duraklat";
    public const string Resume = "Sürdür";
    public const string Stop = "Durdur";
    public const string Adjust = "Başlangıcı düzelt";
    public const string AdjustTitle = "Başlangıç saati (SS:dd)";
    public const string AdjustReasonTitle = "Düzeltme sebebi";
    public const string AdjustInvalid = "Saati SS:dd biçiminde girin (ör. 19:40); şimdiden ileri olamaz.";
    public const string StopBeforePayTitle = "Masa kirası süresi işliyor";
    /// <summary>
    /// The {0} argument goes on a second line after the question.
    /// </summary>
    public const string StopBeforePay = "Ödemeye geçmek için masa kirası süresi şimdi durdurulsun mu?\n{0}";
    public const string Running = "İşliyor";
    public const string Paused = "Duraklatıldı";
    public const string Stopped = "Durdu";

    /// <summary>Tek birim: saat / 90 dk / 30 dk.</summary>
    public static string UnitName(int unitMinutes) => unitMinutes == 60 ? "saat" : $"{unitMinutes} dk";

    /// <summary>  "1 sa 05 dk" · "45 dk".</summary>
    public static string Duration(TimeSpan t)
    {
        // Partial minutes are dropped: 125.9 minutes becomes 125. Floor rounds a negative span
        // downward, so -0.5 minutes gives -1.
        var minutes = (int)Math.Floor(t.TotalMinutes);
        // The :00 format pads the remainder to two digits, so 125 minutes reads "2 sa 05 dk";
        // anything under 60 stays in plain minutes, e.g. "45 dk".
        return minutes >= 60 ? $"{minutes / 60} sa {minutes % 60:00} dk" : $"{minutes} dk";
    }

    /// <summary>  "3 saat × 200,00 ₺ = 600,00 ₺".</summary>
    public static string Charge(int units, int unitMinutes, decimal unitPrice) =>
        $"{units} {UnitName(unitMinutes)} × {Money.Format(unitPrice)} = {Money.Format((decimal)units * unitPrice)}";

    /// <summary>
    /// Ödeme ekranındaki satır özeti: "1 sa 05 dk · 2 saat · 400,00 ₺" + (Duraklatıldı) /
    /// (Durdu).
    /// </summary>
    public static string Summary(TableTimeChargeDto tc, DateTimeOffset now)
    {
        var charge = tc.Charge;
        // Units is evaluated once at now and reused for both the count and the amount, so the two
        // always agree on the line.
        var units = charge.Units(now);
        // Only Paused and Stopped add a label; any other state, such as running, adds an empty
        // string.
        var state = charge.State switch
        {
            TimeChargeState.Paused => Paused,
            TimeChargeState.Stopped => Stopped,
            _ => string.Empty
        };
        // The amount is (decimal)units × tc.UnitPrice, e.g. 2 units at 200 gives 400, while the
        // duration comes separately from Used(now).
        return $"{Duration(charge.Used(now))} · {units} {UnitName(charge.UnitMinutes)} · {Money.Format((decimal)units * tc.UnitPrice)}{state}";
    }

    /// <summary>
    /// Ayar ekranının örnekleri — birimin biraz altı, birimin biraz üstü ve üç birimin biraz altı. Örnek
    /// sabit başlangıç saatinden türetilir; ekran güncellenirken örnek farklı çıkmasın diye.
    /// </summary>
    public static string Example(int unitMinutes, int toleranceMinutes, int minimumUnits, decimal unitPrice)
    {
        // A fixed UnixEpoch start makes the preview depend only on the four parameters, not on the
        // clock.
        var start = DateTimeOffset.UnixEpoch;
        // Sample lengths use integer division: a 60-minute unit gives 45, 61 and 179 minutes; a
        // 90-minute unit gives 67 (270 / 4 truncated), 91 and 269.
        return "Örnek: " + string.Join(" · ", new[] { unitMinutes * 3 / 4, unitMinutes + 1, unitMinutes * 3 - 1 }.Select(minutes =>
        {
            // Units is called with start as now, so the sample length reaches it only through the
            // start.AddMinutes(minutes) argument of this Stopped charge. The unit, tolerance and
            // minimum pass through unchanged.
            var charge = new TimeChargeDto(TimeChargeState.Stopped, start, null, 0, start.AddMinutes(minutes), unitMinutes, toleranceMinutes, minimumUnits, null);
            var units = charge.Units(start);
            // The sample's duration is formatted straight from its minutes, so the label shows the
            // chosen length even if Units rounds it up or down.
            return $"{Duration(TimeSpan.FromMinutes(minutes))} → {units} {UnitName(unitMinutes)} = {Money.Format((decimal)units * unitPrice)}";
        }));
    }
}
