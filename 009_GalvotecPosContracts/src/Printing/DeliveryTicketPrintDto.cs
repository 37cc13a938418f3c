/*
 * Lists the delivery channels as key and display-label pairs, and describes a printed delivery
 * ticket by order, channel, code, its first and last print times and how many times it was
 * printed.
 */
namespace Galvotec.Pos.Contracts.Printing;

public static class DeliveryTicketChannels
{
    /// <summary>
    /// Keys contain no spaces, while labels may add one for display.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> All =
    [
        ("Yemeksepeti", "Yemeksepeti"),
        ("GetirYemek", "Getir Yemek"),
        ("TrendyolYemek", "Trendyol Yemek"),
        ("MigrosYemek", "Migros Yemek"),
        ("Telefon", "Telefon"),
    ];

    /// <summary>
    /// Equals the key of the phone entry in All.
    /// </summary>
    public const string Phone = "Telefon";
}

public sealed record DeliveryTicketPrintDto(
    Guid OrderId,
    int OrderNo,
    string Channel,
    string Code,
    DateTimeOffset FirstPrintedAt,
    DateTimeOffset LastPrintedAt,
    int PrintCount);
