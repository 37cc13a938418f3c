using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Rules;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using DeliveryChannelKind = Galvotec.Pos.Delivery.Model.DeliveryChannelKind;
using DeliveryOrder = Galvotec.Pos.Delivery.Model.DeliveryOrder;
using ModelRejectReason = Galvotec.Pos.Delivery.Model.RejectReason;
using StatusSource = Galvotec.Pos.Delivery.Model.StatusSource;

namespace Galvotec.Pos.Server.Integration.Delivery;

// Collaborators shared by the pieces of the service, and the staff actions on a channel order.
public sealed partial class DeliveryOrderService
{
    private readonly PosDbContext _db;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;
    private readonly IOptionsMonitor<DeliveryOptions> _options;
    private readonly ServerLicense _license;
    private readonly CashService _cash;
    private readonly PosEventPublisher _events;
    private readonly OpContextFactory _opContexts;
    private readonly IDeliveryRelay _relay;
    private readonly IPrintGateway _print;
    private readonly FiscalJobRunner _fiscalJobs;
    private readonly AuditContext _audit;
    private readonly ChannelAvailabilitySignal _mappingNotifier;
    private readonly CourierService _couriers;
    private readonly ILogger<DeliveryOrderService> _log;

    public DeliveryOrderService(
        PosDbContext db, BusinessClock clock, SettingsCache settings, IOptionsMonitor<DeliveryOptions> options,
        ServerLicense license, CashService cash, PosEventPublisher events, OpContextFactory opContexts,
        IDeliveryRelay relay, IPrintGateway print, FiscalJobRunner fiscalJobs, AuditContext audit,
        ChannelAvailabilitySignal mappingNotifier, CourierService couriers, ILogger<DeliveryOrderService> log)
    {
        _db = db;
        _clock = clock;
        _settings = settings;
        _options = options;
        _license = license;
        _cash = cash;
        _events = events;
        _opContexts = opContexts;
        _relay = relay;
        _print = print;
        _fiscalJobs = fiscalJobs;
        _audit = audit;
        _mappingNotifier = mappingNotifier;
        _couriers = couriers;
        _log = log;
    }

    /// <summary>Channel orders still in the kitchen or on the way (not finished).</summary>
    public async Task<int> ActiveCountAsync(CancellationToken ct)
        => await _db.ChannelOrders.AsNoTracking()
            .CountAsync(x => x.Status != ChannelOrderStatus.Delivered
                          && x.Status != ChannelOrderStatus.Cancelled
                          && x.Status != ChannelOrderStatus.Rejected
                          && x.Status != ChannelOrderStatus.UnDelivered, ct);

    /// <summary>
    /// A staff status change from the delivery board. Cancelling an order whose lines already
    /// went to the kitchen needs the void permission (with approval).
    /// </summary>
    public async Task<DeliveryOrderDto> ChangeStatusAsync(Guid id, ChannelOrderStatus to, int? preparationMinutes = null,
        DeliveryRejectReason? reason = null, string? customReason = null, CancellationToken ct = default)
    {
        var ctx = await _opContexts.CreateAsync("delivery.status", false, ct);
        ctx.Require(Permission.OrderCreate);
        var co = await _db.ChannelOrders.FirstOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw new NotFoundException(Messages.DeliveryOrderNotFound, id);
        var order = await GetFullOrderAsync(co.OrderId, ct);
        if (to == ChannelOrderStatus.Cancelled && order.ActiveLines.Any(l => l.IsSent))
            ctx.Require(Permission.OrderVoid);
        var rejectReason = reason is { } r ? (ModelRejectReason?)(ModelRejectReason)r : null;
        var note = string.IsNullOrWhiteSpace(customReason) ? null : customReason.Trim();
        var (channel, updated) = await TransitionAsync(co, order, to, StatusSource.Pos, ctx, rejectReason, note,
            preparationMinutes, false, ct);
        return ToDto(channel, updated);
    }

    /// <summary>Assigns a courier: a master-data courier (must be active) or a free-text name.</summary>
    public async Task<DeliveryOrderDto> AssignCourierAsync(Guid id, string courierName, Guid? courierId, CancellationToken ct)
    {
        var ctx = await _opContexts.CreateAsync("delivery.courier", false, ct);
        ctx.Require(Permission.OrderCreate);
        var co = await _db.ChannelOrders.FirstOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw new NotFoundException(Messages.DeliveryOrderNotFound, id);
        var name = courierName.Trim();
        if (courierId is { } cid) name = (await _couriers.RequireActiveAsync(cid, ct)).Name;
        co.AssignCourier(name, ctx.Now, courierId);
        await _db.SaveChangesAsync(ct);
        var order = await _db.Orders.AsNoTracking().FirstAsync(o => o.Id == co.OrderId, ct);
        await _events.DeliveryOrderChanged(ToEvent(co, order, "courier"));
        return ToDto(co, order);
    }

    /// <summary>Closes the warning of a permanent relay rejection; who closed it is audited.</summary>
    public async Task<DeliveryOrderDto> AcknowledgeRelayRejectionAsync(Guid id, CancellationToken ct)
    {
        var ctx = await _opContexts.CreateAsync("delivery.relay-rejection.ack", false, ct);
        var co = await _db.ChannelOrders.FirstOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw new NotFoundException(Messages.DeliveryOrderNotFound, id);
        if (co.AcknowledgeRelayRejection(ctx.Now))
        {
            _db.AddSecurityEvent("delivery.relay-rejection.ack", "Info", co.Id.ToString(), new { by = ctx.UserName });
            await _db.SaveChangesAsync(ct);
        }
        var order = await _db.Orders.AsNoTracking().FirstAsync(o => o.Id == co.OrderId, ct);
        await _events.DeliveryOrderChanged(ToEvent(co, order, "relay-rejection-ack"));
        return ToDto(co, order);
    }

    /// <summary>Fee and adjustment lines are not food: they skip the kitchen.</summary>
    private static bool IsKitchenExempt(OrderLine line)
        => line.ProductId == DeliveryFeeProductId || line.ProductId == AdjustmentProductId;

    private async Task<(ChannelOrder Channel, Order Order)> LoadAsync(Guid channelOrderId, CancellationToken ct)
    {
        var co = await _db.ChannelOrders.FirstAsync(x => x.Id == channelOrderId, ct);
        return (co, await GetFullOrderAsync(co.OrderId, ct));
    }

    /// <summary>The packing slip of an accepted order, printed once per order.</summary>
    private Task PrintAcceptedOrderAsync(ChannelOrder co, Order order, CancellationToken ct)
        => _print.PrintDeliveryTicketOnceAsync(order.Id, order.OrderNo, DeliveryTicketFactory.FromChannel(co, order), ct);

    private static string StatusLabel(ChannelOrderStatus status) => status switch
    {
        ChannelOrderStatus.Received => "Yeni",
        ChannelOrderStatus.Accepted => "Onaylandı",
        ChannelOrderStatus.Preparing => "Hazırlanıyor",
        ChannelOrderStatus.Ready => "Hazır",
        ChannelOrderStatus.OnTheWay => "Yolda",
        ChannelOrderStatus.HandedToCourier => "Kuryeye verildi",
        ChannelOrderStatus.Delivered => "Teslim edildi",
        ChannelOrderStatus.Rejected => "Reddedildi",
        ChannelOrderStatus.Cancelled => "İptal",
        ChannelOrderStatus.UnDelivered => "Teslim edilemedi",
        _ => status.ToString(),
    };

    /// <summary>One update id per (order, status), so the outbox resends the same update, never a new one.</summary>
    private static Guid BuildUpdateId(Guid relayOrderId, ChannelOrderStatus to)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes($"{relayOrderId:N}:{(int)to}")).AsSpan(0, 16));

    /// <summary>A menu category for the channels: its active products with portion price, VAT, options and availability.</summary>
    private static MenuCategory MapCategory(Category c, IReadOnlyList<Product> products, IReadOnlyDictionary<Guid, decimal> taxes,
        IReadOnlyDictionary<Guid, ModifierGroup> groups, Func<DateTimeOffset?, bool>? soldOut) => new()
    {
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
                OptionGroups = p.ModifierGroups.OrderBy(g => g.SortOrder)
                    .Select(g => groups.GetValueOrDefault(g.ModifierGroupId))
                    .Where(g => g is not null)
                    .Select(g => new MenuOptionGroup
                    {
                        Code = g!.Id.ToString(),
                        Name = g.Name,
                        Min = g.MinSelect,
                        // A group maximum of 0 sets no limit, so every option of the group may be chosen.
                        Max = g.MaxSelect > 0 ? g.MaxSelect : Math.Max(1, g.Modifiers.Count(m => m.IsActive)),
                        Options = g.Modifiers.Where(m => m.IsActive).OrderBy(m => m.SortOrder)
                            .Select(m => new MenuOption { PosProductCode = m.Id.ToString(), Name = m.Name, Price = m.PriceDelta })
                            .ToList(),
                    }).ToList(),
            }).ToList(),
    };

    /// <summary>The order note: the channel's note and the delivery instructions.</summary>
    private static string? BuildNotes(DeliveryOrder d)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(d.Note)) parts.Add(d.Note.Trim());
        if (d.DoNotKnock) parts.Add("Kapıyı çalmayın");
        if (d.LeaveAtDoor) parts.Add("Kapıya bırakın");
        if (d.NoCutlery) parts.Add("Çatal bıçak istemiyor");
        if (d.IsScheduled && d.ScheduledFor is { } at) parts.Add($"İleri tarihli: {at.ToLocalTime():dd.MM HH:mm}");
        return parts.Count == 0 ? null : Truncate(string.Join(" · ", parts), 500);
    }

    /// <summary>A sale line with no POS product behind it (delivery fee, channel adjustment).</summary>
    private static OrderLineDraft SyntheticLine(Guid productId, string name, decimal amount, decimal vatRate)
        => new(productId, name, null, null, amount, vatRate, 1m, [], null, null, string.Empty);

    /// <summary>Saves the imported order; a clash with an order number taken meanwhile is logged and the import skipped.</summary>
    private async Task<bool> TrySaveAsync(Order order, DateOnly businessDate, CancellationToken ct)
    {
        try
        {
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException ex)
        {
            _log.LogWarning(ex, "Delivery order {OrderNo} of {Day} could not be saved", order.OrderNo, businessDate);
            _db.ChangeTracker.Clear();
            return false;
        }
    }

    private async Task WriteAuditAsync(Order order, string kind, OpContext actor)
    {
        _db.AddSecurityEvent(kind, "Info", order.Id.ToString(), new { order.OrderNo, order.ChannelName, by = actor.UserName });
        await _db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>The library's auto-accept policy from the saved settings.</summary>
    private static AutoAcceptPolicy ToPolicy(DeliveryAutoAcceptDto dto) => new()
    {
        Enabled = dto.Enabled,
        Channels = dto.Channels.Select(c => (DeliveryChannelKind)c).ToHashSet(),
        MaxOrderTotal = dto.MaxOrderTotal,
        RequireAllItemsMapped = dto.RequireAllItemsMapped,
        AllowCashOnDelivery = dto.AllowCashOnDelivery,
        AllowScheduledOrders = dto.AllowScheduledOrders,
        MaxActiveOrders = dto.MaxActiveOrders,
        DefaultPreparationMinutes = dto.DefaultPreparationMinutes,
        ActiveFrom = TimeOnly.TryParse(dto.ActiveFrom, out var from) ? from : null,
        ActiveTo = TimeOnly.TryParse(dto.ActiveTo, out var to) ? to : null,
    };

    /// <summary>The mapping of a channel item: the store's own mapping first, then one for every store.</summary>
    private static ChannelMenuMapping? FindMapping(IReadOnlyList<ChannelMenuMapping> mappings, string channelItemId, ChannelMappingKind kind)
        => mappings.Where(m => m.Kind == kind && m.ChannelItemId == channelItemId)
            .OrderBy(m => m.ChannelStoreId is "" or ChannelMenuMapping.AnyStore ? 1 : 0)
            .FirstOrDefault();
}

/// <summary>A resolved channel line: the order draft, the channel discount and a note for unmapped parts.</summary>
public sealed record DeliveryLineDraft(OrderLineDraft Draft, decimal Discount, string? UnmappedLabel);
