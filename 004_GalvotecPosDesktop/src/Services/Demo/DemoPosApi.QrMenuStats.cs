using System.Net;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using OrderRec = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Çevrimdışı / demo arka uç — <see cref="IPosApi"/> + <see cref="IMenuBoardApi"/>.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ---------- QR menü istatistikleri ----------
    public Task<QrMenuStatsDto> GetQrMenuStatsAsync(QrMenuStatsQuery q, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePermission(Permission.ViewReports, null, false);
            // Both ends of the range count, so the same From and To gives 1 day; Math.Max keeps a
            // reversed range at 1 day, never zero or negative.
            var days = Math.Max(1, q.To.DayNumber - q.From.DayNumber + 1);
            // The hour window wraps past midnight: 22 to 2 gives (2 - 22 + 24) % 24 = 4 hours, so
            // a share of 4/14. With no hours, or equal hours, the full day counts (1).
            var hourShare = q.FromHour is int fromHour && q.ToHour is int toHour && fromHour != toHour
                ? (toHour - fromHour + 24) % 24 / 14m
                : 1m;

            var cats = _categories.Values
                .Where(c => c.IsActive && (q.CategoryId is null || c.Id == q.CategoryId))
                .OrderBy(c => c.SortOrder)
                .ToList();

            // Stats are built once for every qualifying product, so the menu-engineering classes
            // are computed across all shown categories and not per category.
            List<(ProductDto Product, int Views, int Clicks, decimal Sold, decimal UnitProfit)> stats = _products.Values
                .Where(p => IsQrStatsProduct(p, cats))
                .ToList()
                .Select(p => QrStatsFigures(p, days, hourShare))
                .ToList();

            var me = MenuEngineering.Classify(
                stats.Select(s => new MenuEngineeringItem(s.Product.Id, s.Sold, s.UnitProfit)));

            var rows = new List<QrMenuStatsProductRow>();
            var suggestions = new List<QrMenuSortSuggestion>();
            foreach (var c in cats)
            {
                var inCat = stats
                    .Where(s => s.Product.CategoryId == c.Id)
                    .OrderBy(s => s.Product.SortOrder)
                    .ThenBy(s => s.Product.Name)
                    .ToList();
                if (inCat.Count == 0)
                    continue;

                var current = inCat.Select(s => s.Product.Id).ToList();
                // Products are ranked first by menu class, then by quantity sold and clicks, in
                // that order; ties keep the current order because LINQ ordering is stable.
                var suggested = inCat
                    .OrderBy(s => SuggestionRank(me.Classes, s))
                    .ThenByDescending(s => s.Sold)
                    .ThenByDescending(s => s.Clicks)
                    .Select(s => s.Product.Id)
                    .ToList();

                foreach (var s in inCat)
                {
                    // The click rate is clicks per view and the conversion is sales per click,
                    // both as percentages to one decimal; a zero divisor gives 0 and never throws.
                    rows.Add(new QrMenuStatsProductRow(
                        s.Product.Id, s.Product.Name, c.Id, c.Name, s.Product.SortOrder,
                        s.Views, s.Clicks,
                        s.Views == 0 ? 0m : Math.Round(s.Clicks * 100m / s.Views, 1),
                        s.Sold,
                        s.Clicks == 0 ? 0m : Math.Round(s.Sold * 100m / s.Clicks, 1),
                        s.Sold * PriceOf(s.Product),
                        s.UnitProfit,
                        ClassOf(me.Classes, s.Product.Id),
                        current.IndexOf(s.Product.Id) + 1,
                        suggested.IndexOf(s.Product.Id) + 1));
                }

                // A single product has no alternative order, so a suggestion needs at least two.
                if (inCat.Count >= 2)
                    suggestions.Add(new QrMenuSortSuggestion(c.Id, c.Name, current, suggested,
                        !current.SequenceEqual(suggested),
                        "Önerilen sıra: menü sınıfı, satış adedi ve tıklamaya göre."));
            }

            var categoryRows = cats
                .Where(c => HasQrStatsRows(c, rows))
                .Select(c => ToQrStatsCategoryRow(c, rows, me.Classes))
                .ToList();

            var engineering = new MenuEngineeringDto(
                me.Available, me.UnavailableReason, me.PopularityThresholdPercent, me.AverageUnitProfit,
                me.Classes.Count(x => x.Value == MenuClass.Star),
                me.Classes.Count(x => x.Value == MenuClass.Plowhorse),
                me.Classes.Count(x => x.Value == MenuClass.Puzzle),
                me.Classes.Count(x => x.Value == MenuClass.Dog));

            return new QrMenuStatsDto(
                q.From, q.To, q.CategoryId, q.FromHour, q.ToHour, _settings.CurrencyCode,
                rows.Count > 0,
                DateTimeOffset.Now.AddMinutes(-20),
                rows.Sum(r => r.Views),
                rows.Sum(r => r.Clicks),
                rows.Sum(r => r.SoldQuantity),
                rows.Sum(r => r.NetSales),
                true, true,
                engineering, rows, categoryRows, suggestions);
        });

    public Task ApplyQrMenuOrderAsync(QrMenuApplyOrderRequest request, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePermission(Permission.ManageMenu, null, false);
            var inCat = _products.Values
                .Where(p => p.CategoryId == request.CategoryId && p.IsActive)
                .ToList();
            // Any id that is not an active product in this category rejects the whole request, so
            // nothing has been reordered before the check.
            if (request.ProductIds.Any(id => inCat.All(p => p.Id != id)))
                throw new ApiException(HttpStatusCode.BadRequest,
                    "Invalid product order.", "Ürün sırası geçersiz.");

            // The listed products come first in the given order. Active products left out of the
            // request follow in their existing SortOrder, so none drop out of the menu.
            var ordered = request.ProductIds
                .Select(id => inCat.First(p => p.Id == id))
                .Concat(inCat.Where(p => !request.ProductIds.Contains(p.Id)).OrderBy(p => p.SortOrder))
                .ToList();
            // Sort orders are rewritten as 10, 20, 30 and so on, which leaves gaps so a product
            // can be placed between two others later.
            for (var i = 0; i < ordered.Count; i++)
                _products[ordered[i].Id] = ordered[i] with { SortOrder = (i + 1) * 10 };
            // Listeners are notified only after every product has its new SortOrder.
            OnMenuChanged();
        });

    private QrMenuCategoryDto ToQrCategory(Guid catId)
    {
        var c = _categories[catId];
        var hasImage = _qrCategoryImages.ContainsKey(catId);
        var aktif = _products.Values.Count(p => p.CategoryId == catId && p.IsActive);
        // An image state is only reported as PublicReady while the QR cloud is online; otherwise
        // an existing image shows as Offline.
        var state = hasImage
            ? (QrCloudOnline ? QrMenuImageState.Uploaded : QrMenuImageState.Failed)
            : QrMenuImageState.None;
        var mediaUrl = hasImage ? $"/api/v1/public/media/categories/{catId}/kategori.jpg" : null;
        return new QrMenuCategoryDto(c.Id, c.Name, c.SortOrder, aktif, state, mediaUrl, null);
    }

    // ---------- QR masa istekleri ----------
    private static bool IsOpen(QrTableRequestRec r) =>
        r.Status == QrTableRequestStatus.Pending || r.Status == QrTableRequestStatus.Accepted;

    /// <summary>
    /// A missing id gives NotFound. A known request that is no longer open gives BadRequest.
    /// </summary>
    private QrTableRequestRec GetOpenRequest(Guid id)
    {
        var r = _qrRequests.FirstOrDefault(x => x.Id == id);
        if (r == null)
            throw DemoError("Request not found.", "İstek bulunamadı.", HttpStatusCode.NotFound);
        if (!IsOpen(r))
            throw new ApiException(HttpStatusCode.BadRequest,
                "The request is no longer open.", "İstek artık açık değil.");
        return r;
    }

    /// <summary>
    /// The decision time is overwritten on every status change, and a live event goes out only when
    /// the publisher is set.
    /// </summary>
    private void SetStatus(QrTableRequestRec r, QrTableRequestStatus status, string? note)
    {
        r.Status = status;
        r.UstaNotu = note;
        r.UstaKarar = DateTimeOffset.Now;
        _realtime?.RaiseTableRequest(ToEvent(r), false);
    }

    /// <summary>
    /// Only Open and Sent orders count; the first match is returned, so the result is undefined if
    /// a table has more than one.
    /// </summary>
    private OrderRec? FindOpenOrderForTable(Guid tableId)
        => _orders.Values.FirstOrDefault(o =>
            o.TableId == tableId && o.Status is OrderStatus.Open or OrderStatus.Open);

    private TableRequestEvent ToEvent(QrTableRequestRec r)
    {
        // The open count is taken at publish time, so it already reflects the status just set.
        var openCount = _qrRequests.Count(x => x.TableId == r.TableId && IsOpen(x));
        return new TableRequestEvent(r.Id, r.TableId, r.TableLabel, r.Kind, r.Status,
            r.Lines.Sum(l => l.Quantity), openCount, DateTimeOffset.Now);
    }

    private static QrTableRequestDto ToDto(QrTableRequestRec r) => new(
        r.Id, r.TableId, r.TableLabel, r.Kind, r.Status, r.CreatedAt, r.CreatedAt,
        r.Note, r.Lines.ToList(), r.Total, r.UstaNotu, r.UstaKarar, r.RejectReason, r.OrderId);

    public static string ProductVersion => _productVersion;

    // ---------- Fiskal iş bayrakları ----------
    public bool AsyncFiscalJobs { get => _asyncFiscalJobs; set => _asyncFiscalJobs = value; }
    public TimeSpan AsyncFiscalJobDuration { get => _asyncFiscalJobDuration; set => _asyncFiscalJobDuration = value; }
    public bool HoldFiscalJobs { get => _holdFiscalJobs; set => _holdFiscalJobs = value; }
    public bool SuppressFiscalProgress { get => _suppressFiscalProgress; set => _suppressFiscalProgress = value; }
    public int FiscalJobsStarted { get => _fiscalJobsStarted; private set => _fiscalJobsStarted = value; }
    public int FiscalStatusQueries { get => _fiscalStatusQueries; private set => _fiscalStatusQueries = value; }

    private bool IsFiscalJobPending(Guid id)
        => _fiscalJobs.TryGetValue(id, out var j) && j.Status == FiscalJobStatus.Queued;

    /// <summary>
    /// Only a Queued fiscal job blocks changes to the order. Any other job status lets changes
    /// through, and a blocked change fails with Conflict.
    /// </summary>
    private void EnsureNoPendingFiscalJob(OrderRec o) { if (IsFiscalJobPending(o.Id)) throw DemoError("Fiscal print is in progress; no changes allowed.", "Fiskal yazdırma sürerken değişiklik yok.", HttpStatusCode.Conflict); }
}
