/*
 * Maps the free-text payment type sent by the delivery channel onto one of four PaymentKind
 * values. Every input first passes through Normalize, which yields lowercase ASCII with single
 * spaces. Resolve then tries the runtime extension table, then the built-in exact table, then an
 * ordered substring scan. Extend publishes a new frozen extension table built from the current one
 * plus new entries.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Yemeksepeti;

/// <summary>
/// Yemeksepeti'nin (Delivery Hero API) gönderdiği serbest metinli ödeme türünü
/// POS'un <see cref="PaymentKind"/> değerlerine çevirir. Önce tam eşleşme, ardından
/// metin içinde geçen anahtar kelimeler denenir.
/// </summary>
public static class DeliveryHeroPaymentMap
{
    /// <summary>
    /// Keys are already in Normalize output form and are compared ordinally, so a key with
    /// uppercase letters, Turkish letters or doubled spaces would never match.
    /// </summary>
    private static readonly Dictionary<string, PaymentKind> Exact = new(StringComparer.Ordinal)
    {
        ["paid"] = PaymentKind.OnlinePaid,
        ["online"] = PaymentKind.OnlinePaid,
        ["online odeme"] = PaymentKind.OnlinePaid,
        ["online kredi karti"] = PaymentKind.OnlinePaid,
        ["credit card online"] = PaymentKind.OnlinePaid,

        ["cash"] = PaymentKind.CashOnDelivery,
        ["cash on delivery"] = PaymentKind.CashOnDelivery,
        ["nakit"] = PaymentKind.CashOnDelivery,
        ["kapida nakit"] = PaymentKind.CashOnDelivery,
        ["kapida nakit odeme"] = PaymentKind.CashOnDelivery,
        ["cod"] = PaymentKind.CashOnDelivery,

        ["card"] = PaymentKind.CardOnDelivery,
        ["card on delivery"] = PaymentKind.CardOnDelivery,
        ["credit card"] = PaymentKind.CardOnDelivery,
        ["credit card on delivery"] = PaymentKind.CardOnDelivery,
        ["debit card"] = PaymentKind.CardOnDelivery,
        ["kredi karti"] = PaymentKind.CardOnDelivery,
        ["kapida kredi karti"] = PaymentKind.CardOnDelivery,
        ["kapida kart"] = PaymentKind.CardOnDelivery,
        ["kapida kredi banka karti"] = PaymentKind.CardOnDelivery,
        ["banka karti"] = PaymentKind.CardOnDelivery,
        ["pos"] = PaymentKind.CardOnDelivery,

        ["voucher"] = PaymentKind.MealVoucherOnDelivery,
        ["meal voucher"] = PaymentKind.MealVoucherOnDelivery,
        ["meal card"] = PaymentKind.MealVoucherOnDelivery,
        ["yemek karti"] = PaymentKind.MealVoucherOnDelivery,
        ["kapida yemek karti"] = PaymentKind.MealVoucherOnDelivery,
    };

    /// <summary>
    /// Scanned in array order, and the first needle found wins, so meal-voucher brands sit above
    /// the generic words. For example, "Multinet Kart" normalizes to "multinet kart" and returns
    /// MealVoucherOnDelivery before "kart" can yield CardOnDelivery.
    /// </summary>
    private static readonly (string Needle, PaymentKind Kind)[] Contains =
    [
        ("multinet", PaymentKind.MealVoucherOnDelivery),
        ("sodexo", PaymentKind.MealVoucherOnDelivery),
        ("pluxee", PaymentKind.MealVoucherOnDelivery),
        ("edenred", PaymentKind.MealVoucherOnDelivery),
        ("ticket", PaymentKind.MealVoucherOnDelivery),
        ("setcard", PaymentKind.MealVoucherOnDelivery),
        ("metropol", PaymentKind.MealVoucherOnDelivery),
        ("paye", PaymentKind.MealVoucherOnDelivery),
        ("tokenflex", PaymentKind.MealVoucherOnDelivery),
        ("yemek karti", PaymentKind.MealVoucherOnDelivery),
        ("voucher", PaymentKind.MealVoucherOnDelivery),
        ("meal", PaymentKind.MealVoucherOnDelivery),

        ("nakit", PaymentKind.CashOnDelivery),
        ("cash", PaymentKind.CashOnDelivery),

        ("kredi", PaymentKind.CardOnDelivery),
        ("kart", PaymentKind.CardOnDelivery),
        ("card", PaymentKind.CardOnDelivery),
    ];

    /// <summary>
    /// The table is replaced as a whole rather than changed in place, and volatile makes each new
    /// frozen table visible to readers, who see one complete snapshot.
    /// </summary>
    private static volatile FrozenDictionary<string, PaymentKind> _extra = FrozenDictionary<string, PaymentKind>.Empty;

    /// <summary>
    /// Verilen eşleştirmeleri mevcut ek tabloya ekler. Anahtar ham ödeme değeri, değer
    /// <see cref="PaymentKind"/> adıdır. Anahtarı boş olan ya da türü tanınmayan satırlar
    /// eklenmez; bunların anahtarları geri döndürülür.
    /// </summary>
    public static IReadOnlyList<string> Extend(IEnumerable<KeyValuePair<string, string>> entries)
    {
        var invalid = new List<string>();
        // Starts from a copy of the current extensions, so mappings from earlier Extend calls are
        // kept. A repeated key, whether old or within entries, takes the last kind given.
        var resolved = new Dictionary<string, PaymentKind>(_extra, StringComparer.Ordinal);
        foreach (var (canonical, kindText) in entries)
        {
            // The kind text is normalized first, so "Yemek Kartı" becomes "yemek karti". Enum
            // names match only when written without separators, as "CashOnDelivery" becomes
            // "cashondelivery".
            var kind = Normalize(kindText) switch
            {
                "cash" or "nakit" or "cashondelivery" => PaymentKind.CashOnDelivery,
                "card" or "kart" or "cardondelivery" => PaymentKind.CardOnDelivery,
                "mealvoucher" or "yemek karti" or "meal voucher" or "mealvoucherondelivery" => PaymentKind.MealVoucherOnDelivery,
                "paid" or "online" or "onlinepaid" => PaymentKind.OnlinePaid,
                _ => (PaymentKind?)null,
            };

            if (kind is null || string.IsNullOrWhiteSpace(canonical))
            {
                // The raw key is reported here, and it may be null or blank. An invalid row leaves
                // any earlier mapping for that key in place.
                invalid.Add(canonical);
                continue;
            }

            // Stored under its normalized form because Resolve looks up normalized text.
            resolved[Normalize(canonical)] = kind.Value;
        }

        _extra = resolved.ToFrozenDictionary(StringComparer.Ordinal);
        return invalid;
    }

    internal static void ResetExtensions()
    {
        // Only the runtime extensions are dropped, and the built-in tables still apply.
        _extra = FrozenDictionary<string, PaymentKind>.Empty;
    }

    /// <summary>
    /// Serbest metinli değeri 4 kategoriden birine indirger. Boş veya hiçbir kalıpla
    /// eşleşmeyen değer için null döner.
    /// </summary>
    public static PaymentKind? Resolve(string? value)
    {
        var text = Normalize(value);
        if (text.Length == 0)
            return null;

        // Extensions are checked before the built-in table, so an extension can override a
        // built-in mapping for the same text.
        if (_extra.TryGetValue(text, out var eksiksizMatch) || Exact.TryGetValue(text, out eksiksizMatch))
            return eksiksizMatch;

        foreach (var (needle, kind) in Contains)
        {
            if (text.Contains(needle, StringComparison.Ordinal))
                return kind;
        }

        return null;
    }

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = new StringBuilder(value.Length);
        bool previousWasSeparator = false;
        // Lowercasing with the Turkish culture turns 'I' into 'ı' and 'İ' into 'i', and the switch
        // below maps 'ı' to 'i', so both end as ASCII 'i'.
        foreach (var c in value.Trim().ToLower(CultureInfo.GetCultureInfo("tr-TR")))
        {
            var mapped = c switch
            {
                'ı' => 'i',
                'ş' => 's',
                'ğ' => 'g',
                'ü' => 'u',
                'ö' => 'o',
                'ç' => 'c',
                'â' => 'a',
                'î' => 'i',
                'û' => 'u',
                _ => c,
            };

            if (mapped is ' ' or '\t' or ',' or '.' or '-' or '_' or '/')
            {
                // A separator only sets a flag, and a single space is written before the next kept
                // character. Runs of separators therefore collapse to one space, and leading or
                // trailing ones vanish: " Kapıda--Nakit." becomes "kapida nakit".
                previousWasSeparator = normalized.Length > 0;
                continue;
            }

            if (previousWasSeparator)
            {
                normalized.Append(' ');
                previousWasSeparator = false;
            }

            normalized.Append(mapped);
        }

        return normalized.ToString();
    }
}
