/*
 * Answers three read-only queries over channel delivery data: how many channel orders are still
 * active, the menu exported to delivery channels, and the channel menu mappings. The database
 * queries are no-tracking, so nothing they load is attached for saving. The menu snapshot gathers
 * settings, categories, products, tax rates and modifier groups first, then assembles the nested
 * contract DTOs in memory. Mapping names come from two batched lookups rather than one query per
 * row.
 */
using System.Security.AccessControl;
using System.Threading.Channels;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.State;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Sync.Bridge;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Realtime;
using DomainDeliveryOrderStatus = Galvotec.Pos.Delivery.Model.DeliveryOrderStatus;
using DomainStatusSource = Galvotec.Pos.Delivery.Model.StatusSource;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// Gelen/manuel online siparişi kanal kuyruğundan tüketip POS adisyonuna çevirir +
/// durumu (durum makinası + canlı SignalR) yönetir.
/// </summary>
public sealed partial class DeliveryOrderService(
    PosDbContext db,
    OrderService orders,
    TcpRelayPrinter printing,
    KitchenOrderQueueService kitchen,
    DeliveryChannelIngestionService ingestion,
    IHubContext<PosHub, IPosClient> hub,
    IAppDb appDb,
    DeliveryMenuService menu,
    IDeliveryNotifier notifier,
    IIntegrationAuditLogger audit,
    ILogger<DeliveryOrderService> logger) : IDeliveryOrderService
{
    /// <summary>
    /// A row counts unless its status is Completed, Cancelled or Rejected, so rows with statuses
    /// Completed, Rejected and any other status give 1.
    /// </summary>
    public async Task<int> CountActiveAsync(CancellationToken ct)
        => await db.ChannelOrders
            .AsNoTracking()
            .Where(x => x.Status != ChannelOrderStatus.Completed
                     && x.Status != ChannelOrderStatus.Cancelled
                     && x.Status != ChannelOrderStatus.Rejected)
            .CountAsync(ct);

    /// <summary>
    /// The caller's soldOut predicate receives each product's SoldOutAt and decides availability;
    /// passing null marks every product available.
    /// </summary>
    public async Task<MenuSnapshot> GetMenuSnapshotAsync(Func<DateTimeOffset?, bool> soldOut, CancellationToken ct)
    {
        var settings = await appDb.GetRestaurantSettingsAsync(ct);
        var cats = await appDb.GetMenuCategoriesAsync(true, ct);
        var products = await appDb.GetMenuProductsAsync(true, ct);
        // Tax rates are keyed by id so each product's VatRate is a dictionary lookup; an unknown
        // TaxRateId yields the rate type's default value.
        var taxes = await db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Rate, ct);
        // Modifier groups are loaded once with their modifiers and looked up by id, so a product's
        // group links cost no extra queries.
        var groups = await db.ModifierGroups.AsNoTracking().Include(g => g.Modifiers).ToDictionaryAsync(g => g.Id, ct);

        // A product appears only under its own category, so products whose category is not in cats
        // are left out. PosProductCode is the ShortCode, or the Id string when it is null. Price
        // is the first portion by SortOrder (portions with SortOrder 1 at 50 and 0 at 40 give 40),
        // else the base price. ImageUrl is kept only when it starts with "/kasa/" in any case.
        // Group links missing from the dictionary are skipped.
        var catDtos = cats.Select(c => new MenuCategory
        {
            // Kararlı kod (spec): GUID'in küçük harfli 36-char formu. Kontrat aynen string kalıyor.
            Code = c.Id.ToString(),
            Name = c.Name,
            SortOrder = c.SortOrder,
            Products = products.Where(p => p.CategoryId == c.Id)
                .OrderBy(p => p.SortOrder)
                .Select(p => new MenuProduct
                {
                    PosProductCode = p.ShortCode ?? p.Id.ToString(),
                    IsAvailable = soldOut is null || !soldOut(p.SoldOutAt),
                    Name = p.Name,
                    Description = p.Description,
                    Price = p.Portions.OrderBy(x => x.SortOrder).FirstOrDefault()?.Price ?? p.Price,
                    VatRate = taxes.GetValueOrDefault(p.TaxRateId),
                    ImageUrl = p.ImageUrl is { } u && u.StartsWith("/kasa/", StringComparison.OrdinalIgnoreCase) ? u : null,
                    OptionGroups = p.ModifierGroups.OrderBy(g => g.SortOrder).Select(g => groups.GetValueOrDefault(g.ModifierGroupId))
                        .Where(g => g is not null)
                        .Select(g => new MenuOptionGroup
                        {
                            Code = g!.Id.ToString(),
                            Name = g.Name,
                            Min = g.MinSelected,
                            Max = g.MaxSelected,
                            Options = g.Modifiers.OrderBy(m => m.SortOrder)
                                .Select(m => new MenuOption { Code = m.Id.ToString(), Name = m.Name, Price = m.Price })
                                .ToList()
                        }).ToList()
                }).ToList()
        }).ToList();
        return new MenuSnapshot(catDtos, settings);
    }

    /// <summary>
    /// Rows are ordered by channel, then by channel item id.
    /// </summary>
    public async Task<IReadOnlyList<ChannelMenuMappingDto>> GetMappingsAsync(CancellationToken ct)
    {
        var rows = await db.ChannelMenuMappings.AsNoTracking()
            .OrderBy(m => m.Channel).ThenBy(m => m.ChannelItemId)
            .ToListAsync(ct);

        // Ad alanları DTO'ya denormalize geliyor; her satır için DB'ye gitmek yerine
        // tek sorgu, bellekte eşle.
        var productIds = rows.Where(r => r.ProductId is not null).Select(r => r.ProductId!.Value).Distinct().ToList();
        // Distinct ids keep the IN lists short when several rows share a product or modifier.
        var modifierIds = rows.Where(r => r.ModifierId is not null).Select(r => r.ModifierId!.Value).Distinct().ToList();
        // An empty id list skips the query and uses an empty dictionary.
        var products = productIds.Count == 0 ? new Dictionary<Guid, string>()
            : await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Modifiers have no direct set here, so they are found by flattening every group's
        // modifiers and filtering by id.
        var modifiers = modifierIds.Count == 0 ? new Dictionary<Guid, string>()
            : await db.ModifierGroups.AsNoTracking()
                .SelectMany(g => g.Modifiers).Where(m => modifierIds.Contains(m.Id))
                .ToDictionaryAsync(m => m.Id, m => m.Name, ct);

        // A name is null when the row has no id or its id is absent from the lookup.
        return rows.Select(r => new ChannelMenuMappingDto(
            r.Id, r.Channel, r.ChannelStoreId, r.ChannelItemId, r.Kind,
            r.ProductId, r.ProductId is { } pid ? products.GetValueOrDefault(pid) : null,
            r.PortionId,
            r.ModifierId, r.ModifierId is { } mid ? modifiers.GetValueOrDefault(mid) : null,
            r.Note)).ToList();
    }
}
