/*
 * Menu products, tables, customer display media, customer account entries and delivery orders are
 * kept in in-memory collections, and these helpers read and rewrite them. Menu writes first check
 * the ManageMenu permission and that the menu is editable. They then validate the request, build a
 * new immutable product record, store it under its id and call OnMenuChanged. Bulk price changes
 * run inside Idempotent with the caller's token. The customer statement turns the customer's
 * entries into an opening balance plus a running balance. Delivery changes go through
 * TransitionDelivery, with a callback that acts on the delivery record and its order.
 */
using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using AccountEntry = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.AccountEntryRecord;
using DeliveryRecord = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoDeliveryState;
using OrderState = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;
using TableState = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoTable;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Ödeme Alma demosu (simülasyon) <see cref="IPosApi"/> uygulaması.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ==================================================================== MENÜ

    /// <summary>Ürün ekler ya da (id verilirse) günceller.</summary>
    private ProductDto SaveProduct(Guid? id, ProductRequest r)
    {
        // Permission and editability are checked before the request is validated, so a refused
        // caller gets that error whatever the request holds.
        RequirePermission(Permission.ManageMenu, null, false);
        EnsureMenuEditable();
        if (string.IsNullOrWhiteSpace(r.Name))
        {
            throw ApiError("", "", HttpStatusCode.BadRequest);
        }
        if (r.Price < 0m)
        {
            throw ApiError("", "", HttpStatusCode.BadRequest);
        }
        // An unknown tax rate id is rejected. The product stores the rate id and also copies the
        // rate percent as it is at save time.
        var tax = taxRates.GetValueOrDefault(r.TaxRateId) ?? throw ApiError("", "", HttpStatusCode.BadRequest);

        ProductDto? existing = null;
        // If an id is given but not found, existing stays null and the product is still stored
        // under that id, so the update acts as an insert.
        if (id is { } existingId)
        {
            products.TryGetValue(existingId, out existing);
        }

        // When Stations is given, its first entry becomes the kitchen station and KitchenStation
        // is ignored. An empty list gives no station.
        var kitchenStation = r.Stations is not null ? r.Stations.FirstOrDefault() : r.KitchenStation;
        // A portion without an id gets a new Guid on every save.
        var portions = r.Portions
            .Select(p => new PortionDto(p.Id ?? Guid.NewGuid(), p.Name, p.Price, p.SortOrder))
            .ToList();
        // A null ImageUrl keeps the existing image, an empty string clears it, and any other value
        // replaces it.
        var imageUrl = r.ImageUrl is not null
            ? (r.ImageUrl.Length == 0 ? null : r.ImageUrl)
            : existing?.ImageUrl;
        // Surrounding spaces and leading zeros are removed, so " 00123 " becomes "123". An
        // all-zero PLU ends up as an empty string, not null.
        var scalePlu = string.IsNullOrWhiteSpace(r.ScalePlu) ? null : r.ScalePlu.Trim().TrimStart('0');

        IReadOnlyList<string>? extraStations;
        // Two or more stations put the rest here. A null Stations keeps the existing extras. A
        // list of zero or one clears them.
        if (r.Stations is { Count: > 1 } stations)
        {
            extraStations = stations.Skip(1).ToList();
        }
        else
        {
            extraStations = r.Stations is null ? existing?.ExtraStations : null;
        }

        var product = new ProductDto(
            id ?? Guid.NewGuid(),
            r.CategoryId,
            r.Name.Trim(),
            r.Description,
            r.Price,
            tax.Id,
            tax.RatePercent,
            r.Barcode,
            r.ShortCode,
            kitchenStation,
            r.IsOpenPrice,
            r.SortOrder,
            r.IsActive,
            portions,
            r.ModifierGroupIds.ToList(),
            imageUrl,
            null,
            null,
            null,
            null,
            r.SaleUnit,
            scalePlu,
            extraStations,
            null);

        // Kanal fiyatları porsiyonlara sıra numarasıyla bağlanır.
        var portionList = product.Portions;
        // The same rule applies here: null keeps the existing prices, an empty list clears them,
        // and anything else rebuilds them. PortionIndex points into the newly built portion list,
        // so an out-of-range index throws. A null index means the base price.
        IReadOnlyList<ProductChannelPriceDto>? channelPrices = r.ChannelPrices is null
            ? existing?.ChannelPrices
            : r.ChannelPrices.Count == 0
                ? null
                : r.ChannelPrices
                    .Select(c => new ProductChannelPriceDto(
                        c.PortionIndex is int index ? (Guid?)portionList[index].Id : null,
                        c.Channel,
                        c.Price))
                    .ToList();
        product = product with { ChannelPrices = channelPrices };

        products[product.Id] = product;
        OnMenuChanged();
        return product;
    }

    /// <summary>Seçili ürünlere (ya da kategoriye) yüzdelik toplu fiyat değişikliği uygular.</summary>
    private PriceChangeResultDto ChangePrices(PriceChangeRequest r, IdempotencyToken idem)
    {
        RequirePermission(Permission.ManageMenu, null, false);
        EnsureMenuEditable();
        // The allowed range is -90 to 300 percent. It is checked outside Idempotent, so a bad
        // value fails before the token is used.
        if (r.Percent < -90m || r.Percent > 300m)
        {
            throw ApiError("", "", HttpStatusCode.BadRequest);
        }

        return Idempotent(idem, () =>
        {
            IEnumerable<ProductDto> query = products.Values;
            // ProductIds takes priority over CategoryId. With neither given, every product is a
            // candidate.
            if (r.ProductIds.Count > 0)
            {
                query = query.Where(p => r.ProductIds.Contains(p.Id));
            }
            else if (r.CategoryId is { } categoryId)
            {
                query = query.Where(p => p.CategoryId == categoryId);
            }
            if (!r.IncludeInactive)
            {
                query = query.Where(p => p.IsActive);
            }

            var lines = new List<PriceChangeLineDto>();
            // The query is copied with ToList before the loop writes to products. Writing to the
            // dictionary while its Values are still being enumerated would throw.
            foreach (var product in query.OrderBy(p => p.SortOrder).ToList())
            {
                var newPrice = MenuPriceMath.Apply(product.Price, r.Percent, r.RoundTo);
                var newPortions = product.Portions
                    .Select(x => x with { Price = MenuPriceMath.Apply(x.Price, r.Percent, r.RoundTo) })
                    .ToList();
                // A product is skipped when rounding leaves its price and every portion price
                // unchanged. Channel prices are not compared, so in that case they stay untouched
                // too.
                if (newPrice == product.Price && newPortions.SequenceEqual(product.Portions))
                {
                    continue;
                }

                // The result line records only the base price, old and new, not the portion or
                // channel prices.
                lines.Add(new PriceChangeLineDto(product.Id, product.Name, product.Price, newPrice));
                products[product.Id] = product with
                {
                    Price = newPrice,
                    Portions = newPortions,
                    ChannelPrices = product.ChannelPrices?
                        .Select(c => c with { Price = MenuPriceMath.Apply(c.Price, r.Percent, r.RoundTo) })
                        .ToList(),
                };
            }

            // Listeners are notified only when at least one product actually changed.
            if (lines.Count > 0)
            {
                OnMenuChanged();
            }
            return new PriceChangeResultDto(lines.Count, lines);
        });
    }

    /// <summary>
    /// This throws if no product has the name. If several share it, the first one in dictionary
    /// order is returned.
    /// </summary>
    private ProductDto ProductByName(string name) =>
        products.Values.First(p => p.Name == name);

    // ==================================================================== SALON

    private TableState TableByName(AreaDto salon, string name) =>
        tables.Values.First(t => t.AreaId == salon.Id && t.Name == name);

    // ==================================================================== MÜŞTERİ EKRANI

    /// <summary>Medyaya gösterim sırası verir; logolar sıraya girmez (0).</summary>
    private static List<CustomerDisplayMediaDto> NumberMedia(IEnumerable<(CustomerDisplayMediaDto Media, byte[] Data)> items)
    {
        // The counter only advances for items that are not logos. For example, logo, image, logo,
        // video get the orders 0, 1, 0, 2. The byte data is dropped from the result.
        var order = 0;
        return items
            .Select(m => m.Media with { Order = m.Media.Kind != CustomerDisplayMediaKind.Logo ? ++order : 0 })
            .ToList();
    }

    // ==================================================================== RAPORLAR

    private static List<StockCoverRowDto> ToStockCoverRows(IEnumerable<PurchaseSuggestionLineDto> lines, DateOnly today) =>
        lines.Select(l => ToStockCoverRow(l, today)).ToList();

    // ==================================================================== CARİ HESAP

    /// <summary>Müşteri cari hesap ekstresi: dönem öncesi devir + dönem hareketleri (yürüyen bakiye).</summary>
    private CustomerAccountStatementDto GetCustomerStatement(Guid customerId, DateOnly? from, DateOnly? to)
    {
        EnsureInitialized();
        if (!customers.TryGetValue(customerId, out var customer))
        {
            throw ApiError("", "", HttpStatusCode.NotFound);
        }
        // The range is checked only when both ends are given. An open end is unbounded.
        if (from.HasValue && to.HasValue && from.Value > to.Value)
        {
            throw ApiError("", "", HttpStatusCode.BadRequest);
        }

        // Entries are compared by the local calendar day of their timestamp, so the time of day is
        // ignored.
        bool IsBefore(AccountEntry e) =>
            from.HasValue && DateOnly.FromDateTime(e.At.LocalDateTime) < from.Value;
        bool IsAfter(AccountEntry e) =>
            to.HasValue && DateOnly.FromDateTime(e.At.LocalDateTime) > to.Value;

        var entries = accountEntries
            .Where(e => e.CustomerId == customerId)
            .OrderBy(e => e.At)
            .ToList();
        // The opening balance is debit minus credit over the entries before the period, and zero
        // when from is null. For example, 100 debit and 30 credit before the period give 70.
        var opening = entries.Where(IsBefore).Sum(e => e.Debit - e.Credit);
        var balance = opening;

        var rows = new List<CustomerAccountEntryDto>();
        // Entries after the end date are left out of both the opening balance and the rows.
        foreach (var e in entries.Where(e => !IsBefore(e) && !IsAfter(e)))
        {
            balance += e.Debit - e.Credit;
            rows.Add(new CustomerAccountEntryDto(e.At, e.Kind, e.Note, e.Debit, e.Credit, balance,
                null, e.OrderId, e.PaymentMethod, e.UserDisplayName));
        }

        // Only StatementTake rows are returned, but every row's running balance already counts all
        // earlier entries. The total count and the flag tell the caller the list was cut.
        var page = rows.Take(StatementTake).ToList();
        return new CustomerAccountStatementDto(customer.Id, customer.Name, customer.IsAccountEnabled,
            customer.CreditLimit, customer.AccountBalance, from, to, opening, page, rows.Count,
            page.Count < rows.Count);
    }

    // ==================================================================== PAKET SERVİS

    /// <summary>Paket siparişi kabul eder, bekleyen satırları mutfağa gönderir ve bildirim düşer.</summary>
    private DeliveryOrderDto AcceptDeliveryOrder(Guid id, AcceptDeliveryOrderRequest r)
    {
        return TransitionDelivery(id, DeliveryOrderStatus.Accepted, (d, o) =>
        {
            // Without a requested time, the default preparation time from the delivery settings is
            // used. AcceptBy is cleared.
            d.Dto = d.Dto with
            {
                PreparationMinutes = r.PreparationMinutes ?? deliverySettings.DefaultPreparationMinutes,
                AcceptBy = null,
            };
            // Only lines still in Added status go to the kitchen, on a New ticket.
            SendToKitchen(o, o.Lines.Where(l => l.Status == LineStatus.Added), KitchenTicketKind.New);
            PushNotification(
                "",
                $"{o.OrderNo}",
                $"{DeliveryTexts.Channel(d.Dto.Channel)}{d.Dto.DisplayCode}{d.Dto.CustomerName}");
        });
    }

    /// <summary>Paket siparişin durumunu değiştirir; tamamlamada kalan bakiye yoksa sipariş kapatılır.</summary>
    private DeliveryOrderDto SetDeliveryStatus(Guid id, DeliveryOrderStatus status)
    {
        Action<DeliveryRecord, OrderState>? onCompleted = null;
        // Only Delivered gets a callback. Every other status is passed to TransitionDelivery with
        // null.
        if (status == DeliveryOrderStatus.Delivered)
        {
            onCompleted = (_, o) =>
            {
                // An order with money still owed is refused with 422. A zero or negative balance
                // lets the order close.
                if (ComputeTotals(o).Balance > 0m)
                {
                    throw ApiError("", "", HttpStatusCode.UnprocessableEntity);
                }
                CloseOrder(o, null);
            };
        }
        return TransitionDelivery(id, status, onCompleted);
    }
}
