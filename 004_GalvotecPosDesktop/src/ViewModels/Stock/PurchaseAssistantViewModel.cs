/*
 * Backs the purchase assistant screen with an editable supplier lead-time row and a set of
 * stateless Turkish-culture text helpers. The row pairs a supplier with free-typed lead-time text
 * and parses that text back to whole days on demand. The static helpers turn quantities, dates,
 * percentages, forecast enums, draft statuses and API errors into display strings. Only the row
 * keeps state; every helper is a pure function of its arguments.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Stock;

/// <summary>
/// Düzenlenebilir tedarikçi teslim süresi satırlarının view-model'i.
/// </summary>
public sealed partial class SupplierLeadTimeRow : ObservableObject
{
    public SupplierLeadTimeRow(SupplierDto supplier, int? leadTimeDays)
    {
        Supplier = supplier;
        // A missing lead time becomes empty text, so the box shows blank and LeadTimeDays reads
        // back null.
        _leadTimeText = leadTimeDays?.ToString(Money.Turkish) ?? string.Empty;
    }

    public SupplierDto Supplier { get; }
    public string Name => Supplier.Name;

    /// <summary>
    /// The toolkit generates a public LeadTimeText property from this field, and that property
    /// raises change notifications when edited.
    /// </summary>
    [ObservableProperty]
    private string _leadTimeText;

    /// <summary>
    /// Parsed on every read, so empty, non-numeric or out-of-range text gives null: "7" gives 7,
    /// while "" and "abc" give null.
    /// </summary>
    public int? LeadTimeDays => int.TryParse(LeadTimeText, out var value) ? value : null;
}

public static class PurchaseAssistantTexts
{
    /// <summary>
    /// Every number and date helper below formats with this one culture, so separators stay Turkish
    /// whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Tr = Money.Turkish;

    public const string Title = "Satın Alma Önerileri";

    public const string PanelTitle = "Satın Alma Asistanı";

    public const string NoSupplier = "Tedarikçisiz";

    public const string ByRhythm = "Alım ritmine göre";

    public const string AllSuppliers = "Tüm tedarikçiler";

    public const string AllWarehouses = "Tüm depolar";

    public const string InsufficientRhythm = "Yetersiz veri (en az 3 alım gerekir)";

    public const string NoDepletion = "Tüketim yok — bitiş öngörülmüyor";

    public const string NothingSelected = "Taslak için en az bir satır seçin.";

    public const string LockedExplain =
        "Satın Alma Asistanı Stok modülüyle çalışır. Lisansınızda Stok modülü yok.";

    public const string NoPermission =
        "Satın alma önerilerini görmek için Stok görüntüleme yetkisi gerekir.";

    public const string RestrictedSettings =
        "Kısıtlı lisans modunda öneri ayarları değiştirilemez; öneri ve taslaklar açık.";

    /// <summary>
    /// Groups thousands and keeps at most two decimals, dropping trailing zeros: 1234.5 shows as
    /// "1.234,5" and 3.00 as "3".
    /// </summary>
    public static string Quantity(decimal value)
        => value.ToString("#,0.##", Tr);

    public static string Unit(StockUnit unit) => StockUnits.Label(unit);

    public static string Quantity(decimal value, StockUnit unit)
        => $"{Quantity(value)} {Unit(unit)}";

    public static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", Tr);

    public static string ShortDate(DateOnly date) => date.ToString("dd.MM", Tr);

    public static string Percent(decimal? value)
    {
        if (value is not { } v) return "—";
        // The sign is picked before Math.Abs strips it: -3.2 gives "−%3,2", 4 gives "+%4,0" and 0
        // gives "%0,0".
        var sign = v > 0 ? "+%" : v < 0 ? "−%" : "%";
        return sign + Math.Abs(v).ToString("0.0", Tr);
    }

    /// <summary>
    /// Any value other than High or Medium falls to the low-confidence label.
    /// </summary>
    public static string Confidence(ForecastConfidence c) => c switch
    {
        ForecastConfidence.High => "Yüksek güven",
        ForecastConfidence.Medium => "Orta güven",
        _ => "Düşük güven",
    };

    /// <summary>
    /// Notes without a mapped phrase show their enum name rather than failing.
    /// </summary>
    public static string Note(ForecastNote n) => n switch
    {
        ForecastNote.NewItem => "Yeni ürün: 7 günden az veri, yalnız en az stok tamamlanır",
        ForecastNote.NoConsumption => "Son 30 günde tüketim yok",
        ForecastNote.NoPurchases => "Alım kaydı yok: fiyat ve tedarikçi bilinmiyor",
        ForecastNote.RhythmUnknown => "Alım ritmi yok (3'ten az alım): varsayılan kapsama süresi",
        ForecastNote.WeekdayUnavailable => "4 haftadan az veri: haftanın günü etkisi yok",
        ForecastNote.SeasonUnavailable => "1 yıldan az veri: geçen yıl karşılaştırması yok",
        ForecastNote.OutliersClipped => "Olağan dışı günler kırpıldı",
        ForecastNote.BelowMinimum => "Eldeki en az stoğun altında",
        ForecastNote.SafetyFromMinimum => "Güvenlik stoku olarak en az stok kullanıldı",
        ForecastNote.InTransitDeducted => "Yoldaki (bekleyen sipariş fişi) alım düşüldü",
        ForecastNote.RoundedToPack => "Koli/paket katına yuvarlandı",
        _ => n.ToString(),
    };

    /// <summary>
    /// Any status other than the four listed falls to the abandoned label.
    /// </summary>
    public static string Status(PurchaseDraftStatus s) => s switch
    {
        PurchaseDraftStatus.Open => "Taslak",
        PurchaseDraftStatus.Sent => "Gönderildi",
        PurchaseDraftStatus.Received => "Teslim alındı",
        PurchaseDraftStatus.Posted => "Alıma işlendi",
        _ => "Vazgeçildi",
    };

    /// <summary>
    /// A null interval means too few purchases, so the insufficient-data text is shown.
    /// </summary>
    public static string Rhythm(decimal? days)
        => days is { } d
            ? $"Ortalama {Quantity(d)} günde bir alım"
            : InsufficientRhythm;

    public static string Depletion(DateOnly? date, int? days, DateOnly asOf)
    {
        if (date is not { } d) return NoDepletion;
        // Zero days or a date on or before asOf both read as running out today; otherwise the date
        // and day count are shown.
        return days == 0 || d <= asOf
            ? $"Bugün bitiyor ({Date(d)})"
            : $"Tahmini bitiş {Date(d)} ({days} gün)";
    }

    public static string Suggested(PurchaseSuggestionDto s, StockUnit unit)
    {
        // Zero or negative suggestions show no purchase needed, and the pack form appears only
        // when both a pack count and a pack label exist.
        if (s.SuggestedQuantity <= 0m) return "Alım gerekmiyor";

        return s.SuggestedPacks is { } packs && s.PackLabel is { } pack
            ? $"{Quantity(packs)} {PackWord(pack)} ({Quantity(s.SuggestedQuantity, unit)})"
            : Quantity(s.SuggestedQuantity, unit);
    }

    /// <summary>
    /// Open, Sent and Received each get their own tag, and every other status maps to Neutral.
    /// </summary>
    public static string StatusTag(PurchaseDraftStatus s) => s switch
    {
        PurchaseDraftStatus.Open => "Info",
        PurchaseDraftStatus.Sent => "Warning",
        PurchaseDraftStatus.Received => "Success",
        _ => "Neutral",
    };

    /// <summary>'Koli (6…lı)' → 'koli'; 'Paket' → 'paket'.</summary>
    public static string PackWord(string label)
    {
        // Keeps the trimmed text before the first "(", so a blank label or one that starts with
        // "(" falls back to "paket".
        var head = label.Split('(')[0].Trim();
        return head.Length == 0 ? "paket" : head.ToLower(Tr);
    }

    /// <summary>
    /// A null day count means the horizon follows the purchase rhythm.
    /// </summary>
    public static string Horizon(int? days)
        => days is { } d ? $"{d} günlük" : ByRhythm;

    /// <summary>Hizmet seviyesine göre güvenlik katsayısı (std-normal).</summary>
    public static decimal Z(decimal serviceLevel)
        => serviceLevel switch
        {
            <= 90m => 1.28m,
            <= 95m => 1.65m,
            <= 97.5m => 1.96m,
            <= 98m => 2.05m,
            _ => 2.33m,
        };

    /// <summary>
    /// Returns the first non-blank message across all error lists, and falls back to the exception
    /// message when Errors is null or every entry is blank.
    /// </summary>
    public static string Error(ApiException ex)
    {
        var first = ex.Errors?.Values
            .SelectMany(v => v)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        return first ?? ex.Message;
    }
}
