/*
 * Route constants and builders for table requests, plus conversions between the request kind and
 * status enums and their lowercase wire codes. The id-based builders add an action segment under
 * the requests base, and the public builders put the menu slug and table token in the path. Each
 * code-and-parse pair round-trips for every named value, while unknown strings parse to null.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// QR masa isteği (garson çağrısı / hesap / sipariş) rotaları.
/// </summary>
public static class QrRequestRoutes
{
    public const string Requests = "/api/v1/qr-menu/requests";
    public const string Settings = "/api/v1/qrmenu/request-settings";
    public const string Stats = "/api/v1/qrmenu/stats";
    public const string StatsApplyOrder = "/api/v1/qrmenu/stats/apply-order";
    public const string Categories = "/api/v1/qr-menu/requests/categories";

    /// <summary>Bulut tarafındaki uçlar.</summary>
    public const string CloudRequestsWait = "/api/qrmenu/requests/wait";
    public const string CloudRequestsAck = "/api/qrmenu/requests/ack";
    public const string CloudStats = "/api/qrmenu/stats";

    /// <summary>
    /// For example, an id builds "/api/v1/qr-menu/requests/{id}/accept"; Reject and Seen differ
    /// only in the last segment.
    /// </summary>
    public static string Accept(Guid id) => $"{Requests}/{id}/accept";
    public static string Reject(Guid id) => $"{Requests}/{id}/reject";
    public static string Seen(Guid id) => $"{Requests}/{id}/seen";
    public static string CategoryImage(Guid id) => $"{Categories}/{id}/image";

    // Public (anonim) uçlar — route token + slug
    public static string PublicCall(string slug, string token) => $"/api/public/menu/{slug}/table/{token}/call";
    public static string PublicOrders(string slug, string token) => $"/api/public/menu/{slug}/table/{token}/orders";
    public static string PublicRequest(string slug, string token, Guid id) => $"/api/public/menu/{slug}/table/{token}/requests/{id}";
    public static string PublicEvents(string slug) => "/api/public/menu/" + slug + "/events";

    /// <summary>
    /// Header name under which a client sends its idempotency key.
    /// </summary>
    public const string IdempotencyHeader = "Idempotency-Key";
}

/// <summary>
/// İstek türü ve durumu ile metin kodları arasındaki dönüşümler.
/// </summary>
public static class QrRequestCodes
{
    public const string Waiter = "waiter";
    public const string Bill = "bill";
    public const string Order = "order";

    /// <summary>
    /// Waiter and any value not listed both map to "waiter", so Kind never fails.
    /// </summary>
    public static string Kind(QrTableRequestKind k) => k switch
    {
        QrTableRequestKind.Bill => Bill,
        QrTableRequestKind.Order => Order,
        _ => Waiter
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so null or "Waiter" gives null rather than a default.
    /// </summary>
    public static QrTableRequestKind? ParseKind(string? s) => s switch
    {
        Waiter => QrTableRequestKind.Waiter,
        Bill => QrTableRequestKind.Bill,
        Order => QrTableRequestKind.Order,
        _ => null
    };

    /// <summary>
    /// Pending and any value not listed both produce "pending".
    /// </summary>
    public static string Status(QrTableRequestStatus s) => s switch
    {
        QrTableRequestStatus.Delivered => "delivered",
        QrTableRequestStatus.Accepted => "accepted",
        QrTableRequestStatus.Rejected => "rejected",
        QrTableRequestStatus.Done => "done",
        QrTableRequestStatus.Expired => "expired",
        _ => "pending",
    };

    /// <summary>
    /// Uses the same exact match as ParseKind, so unknown or null strings give null.
    /// </summary>
    public static QrTableRequestStatus? ParseStatus(string? s) => s switch
    {
        "pending" => QrTableRequestStatus.Pending,
        "delivered" => QrTableRequestStatus.Delivered,
        "accepted" => QrTableRequestStatus.Accepted,
        "rejected" => QrTableRequestStatus.Rejected,
        "done" => QrTableRequestStatus.Done,
        "expired" => QrTableRequestStatus.Expired,
        _ => null,
    };

    /// <summary>
    /// Of the listed statuses, only Pending and Delivered are not final.
    /// </summary>
    public static bool IsFinal(QrTableRequestStatus s) => s is
        QrTableRequestStatus.Accepted or QrTableRequestStatus.Rejected
        or QrTableRequestStatus.Done or QrTableRequestStatus.Expired;
}
