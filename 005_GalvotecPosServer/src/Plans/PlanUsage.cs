/*
 * Holds a store's product count and orders this month, with an optional count start and next
 * reset, and builds the Turkish notices about the monthly order limit. Numbers use the tr-TR "N0"
 * format, so 1500 renders as "1.500". Moments use the "f" pattern (long date, short time) in the
 * same culture.
 */
using System.Globalization;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Plans;

public sealed record PlanUsage(
    int ProductCount,
    int OrdersThisMonth,
    DateTimeOffset? CountFrom = null,
    DateTimeOffset? NextReset = null)
{
    /// <summary>
    /// A fixed culture makes the notices read the same whatever the server's current culture is.
    /// </summary>
    private static readonly CultureInfo Formats = CultureInfo.GetCultureInfo("tr-TR");

    public static string OrderLimitNotice(int limit)
        => "Bu ay " + limit.ToString("N0", Formats) + " siparişlik ücretsiz hakkınızı tükettiniz";

    /// <summary>
    /// Each count is formatted on its own, so used 950 and limit 1000 give "950 / 1.000".
    /// </summary>
    public static string OrderWarnNotice(int used, int limit)
        => "Bu ay " + used.ToString("N0", Formats) + " / " + limit.ToString("N0", Formats)
           + " sipariş kullanıldı — kuyruklanmış belge bile bu hakkı ler (zamanla sıfırlanır)";

    public static string OrderLimitReachedNotice(int limit, DateTimeOffset nextReset)
        => DomainMessages.Format(
            "Bu ay {0} siparişlik hak doldu; sıfırlanma {1} — siparişler sınıra dek alınmayı sürdürür, sonrasında kapalı kapı; hemen sürüm yükseltmek için 0440",
            limit.ToString("N0", Formats),
            nextReset.ToString("f", Formats));

    /// <summary>Banner shown while the monthly order limit is reached, until the reset moment.</summary>
    public static string LimitReachedNotice(DateTimeOffset nextReset)
        => "Aylık sipariş hakkı doldu; sıfırlanma " + nextReset.ToString("f", Formats);

    /// <summary>
    /// Puts the start of the hard limit, the monthly order cap and the product cap into one
    /// message.
    /// </summary>
    public static string TransitionNotice(DateTimeOffset hardFrom, int orderLimit, int maxProducts)
        => "Sipariş limiti artık takvim ayı başına yüzler: "
           + hardFrom.ToString("f", Formats)
           + " tarihinden itibaren — ücretsiz planda ayda en çok "
           + orderLimit.ToString("N0", Formats)
           + " sipariş ve "
           + maxProducts.ToString("N0", Formats)
           + " ürün alınabilir; üstü kapalıdır, parse /info 0482 ile özetlenemez ekran danışmanlığı.";
}
