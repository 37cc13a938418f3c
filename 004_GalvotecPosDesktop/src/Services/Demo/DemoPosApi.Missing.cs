using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.SystemInfo;

namespace Galvotec.Pos.Desktop.Services.Demo;

using ConnectionState = Galvotec.Pos.Contracts.Connections.ConnectionState;

/// <summary>
/// The <see cref="IPosApi"/> members the other demo pieces leave out (CopyAreaAsync,
/// SetReservationStatus, CloseOrderAsync, the display media list), and the shared helpers the
/// pieces call (server info, resale links, caller id, the connections page, delivery status steps).
/// </summary>
public sealed partial class DemoPosApi
{
    public Task<AreaDto> QuickTablesAsync(QuickTablesRequest request, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            return Idem(idem, () =>
            {
                // An existing area gets the tables appended; without one a new area is opened under
                // the given name.
                var areaId = request.AreaId ?? Area(request.AreaName?.Trim() ?? string.Empty,
                    (_demoAreas.Values.Where(x => x.IsActive).Select(x => x.SortOrder).DefaultIfEmpty(-1).Max()) + 1).Id;
                if (!_demoAreas.TryGetValue(areaId, out var area) || !area.IsActive)
                    throw Err(U.Err_NotFound, U.Off_AreaNotFound, HttpStatusCode.NotFound);
                var sort = _tables.Values.Where(t => t.AreaId == areaId).Select(t => t.SortOrder).DefaultIfEmpty(0).Max();
                for (int i = 0; i < request.TableCount; i++)
                    AddTable(areaId, FloorTemplates.TableName(request.Prefix, request.StartNumber + i), sort + i + 1, request.Capacity);
                return Clone(_demoAreas[areaId]);
            });
        }, ct);

    public Task<ReservationDto> ArriveReservationAsync(Guid id, CancellationToken ct = default) =>
        SetReservationStatus(id, "rz.arrive", ReservationStatus.Arrived);

    public async Task<CloseOrderOutcome> CloseOrderWithJobAsync(Guid orderId, IdempotencyToken? idem = null, CancellationToken ct = default)
        // The demo prints the receipt on the spot, so a close never leaves a fiscal job behind.
        => new(await CloseOrderAsync(orderId, ct), null);

    public Task<byte[]> GetCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default) =>
        Run(() => _demoDisplayMedia.FirstOrDefault(m => m.Dto.Id == id).Item2
            ?? throw new ApiException(HttpStatusCode.NotFound, "NotFound", "Medya bulunamadı.", null, null), ct);

    public Task<BusinessDayDto> PrintEndOfDayAsync(DateOnly? businessDate, CancellationToken ct = default) =>
        Run(() =>
        {
            // Without a date the latest closed day is printed.
            var day = _businessDays.Where(d => businessDate is null || d.Date == businessDate).OrderBy(d => d.Date).LastOrDefault()
                ?? throw new ApiException(HttpStatusCode.NotFound, "NotFound", "Gün sonu bulunamadı.", null, null);
            PrintDocument("Z Raporu", "eod", $"Gün sonu {day.Date:dd.MM.yyyy}");
            return day;
        }, ct);

    /// <summary>Prefix of the demo's access tokens.</summary>
    private const string TokenPrefix = "demo-";

    /// <summary>The demo answers as a set-up server on this machine, unless SimulateFreshServer was called.</summary>
    private ServerInfoDto BuildServerInfo() => new(_productVersion, DateTimeOffset.Now, _today, _settings.RestaurantName, false, string.Empty, _reset,
        BuildLicenseSummary(), _productVersion, BusinessName: _settings.RestaurantName, QuickPinLogin: QuickPinLogin,
        EInvoiceConfigured: EInvoiceConfigured, FiscalDeviceIssuesEDocument: FiscalDeviceIssuesEDocument);

    /// <summary>A product's recipes belong to a resale item when every line of them uses that item.</summary>
    private static bool Mine(IEnumerable<RecipeState> recipes, Guid itemId)
        => recipes.All(r => r.Lines.All(l => l.StockItemId == itemId));

    /// <summary>A resale product sells one base unit of its stock item; this recipe replaces the product's others.</summary>
    private RecipeState SetLinkedResaleRecipe(Guid productId, DemoStockItem item)
    {
        foreach (var old in _recipes.Values.Where(r => r.ProductId == productId).ToList()) _recipes.Remove(old.Id);
        var recipe = new RecipeState
        {
            ProductId = productId, Name = item.Name,
            Lines = [new RecipeLineRequest { StockItemId = item.Id, Quantity = 1m }],
        };
        _recipes[recipe.Id] = recipe;
        return recipe;
    }

    /// <summary>Unlinking a resale item drops the product's recipes that use only that item.</summary>
    private void RemoveLink(Guid productId, Guid itemId)
    {
        foreach (var r in _recipes.Values.Where(r => r.ProductId == productId && Mine([r], itemId)).ToList()) _recipes.Remove(r.Id);
    }

    /// <summary>The simulated caller-id source runs while caller id is on; its last call is the newest listed.</summary>
    private CallerIdStatusDto DemoCallerIdStatus()
        => new(_callerIdSettings.Enabled, _callerIdSettings.Source, _callerIdSettings.Enabled, null, _incomingCalls.Count == 0 ? null : _incomingCalls.Max(c => c.ReceivedAt));

    /// <summary>
    /// "Open order" from a call, as the server does it: the caller's customer, or a new one under
    /// the given name; a new address line is added to it (the first is "Ev", later ones "Adres n"),
    /// else the chosen or the first stored address is used. The call is then answered.
    /// </summary>
    private IncomingCallOrderDraftDto OpenIncomingCall(Guid callId, IncomingCallOpenOrderRequest r)
    {
        var i = TryIndexOf(callId);
        var call = _incomingCalls[i];
        var created = false;
        var customer = call.CustomerId is { } cid && _customers.TryGetValue(cid, out var known) && known.IsActive ? known : null;
        if (customer is null)
        {
            if (string.IsNullOrWhiteSpace(r.NewCustomerName))
                throw Fail("VALIDATION_FAILED", "Yeni müşteri adı gerekli.", HttpStatusCode.UnprocessableEntity);
            customer = new CustomerDto(Guid.NewGuid(), r.NewCustomerName.Trim(), call.PhoneText, null, null, false, 0m, null, true, []);
            created = true;
        }
        CustomerAddressDto? address;
        if (!string.IsNullOrWhiteSpace(r.NewAddressLine))
        {
            address = new CustomerAddressDto(Guid.NewGuid(),
                customer.Addresses.Count == 0 ? "Ev" : "Adres " + (customer.Addresses.Count + 1),
                r.NewAddressLine.Trim(), As(r.NewAddressDistrict), null, null);
            customer = customer with { Addresses = [.. customer.Addresses, address] };
        }
        else if (r.AddressId is { } addressId)
        {
            address = customer.Addresses.FirstOrDefault(a => a.Id == addressId)
                ?? throw Fail("NOT_FOUND", "Müşteri adresi bulunamadı.", HttpStatusCode.NotFound);
        }
        else
        {
            address = customer.Addresses.FirstOrDefault();
        }
        _customers[customer.Id] = customer;
        _incomingCalls[i] = call with { CustomerId = customer.Id, CustomerName = customer.Name };
        Set(callId, IncomingCallStatus.Answered, IncomingCallStatus.Ringing);
        return new IncomingCallOrderDraftDto(callId, customer.Id, customer.Name, address?.Id, address?.AddressLine ?? string.Empty, created);
    }

    /// <summary>
    /// The connections page, one card each for the fiscal device, delivery, loyalty and printers,
    /// read from the demo's own state the way the server rates them.
    /// </summary>
    private ConnectionsOverviewDto ConnectionsOverview()
    {
        var fiscal = Wrap(BuildFiscalStatus());
        var fiscalState = fiscal.Health == FiscalHealthStatus.Unavailable ? ConnectionState.Error
            : !fiscal.IsConfigured ? ConnectionState.Warning : ConnectionState.Connected;
        var delivery = CurrentDeliveryConnection();
        var deliveryState = !Has(LicensedModule.Delivery) ? ConnectionState.Disabled
            : delivery.Enabled && delivery.HasDeviceSecret ? ConnectionState.Connected : ConnectionState.Warning;
        var loyalty = CurrentLoyaltyConnection();
        var loyaltyState = !loyalty.ModuleEnabled ? ConnectionState.Disabled
            : !loyalty.Enabled ? ConnectionState.Warning : loyalty.Online ? ConnectionState.Connected : ConnectionState.Error;
        var printers = _printing.Printers.Count;
        return new ConnectionsOverviewDto(
        [
            new ConnectionCardDto("fiscal", "Yazarkasa", fiscalState, fiscal.ConnectionState, fiscal.Description, string.Empty),
            new ConnectionCardDto("delivery", "Paket servis", deliveryState, delivery.RelayState, delivery.Message ?? string.Empty, string.Empty),
            new ConnectionCardDto("loyalty", "Sadakat", loyaltyState, loyalty.Online ? "Çevrimiçi" : "Çevrimdışı", loyalty.Message ?? string.Empty, string.Empty),
            new ConnectionCardDto("printing", "Yazıcılar", printers > 0 ? ConnectionState.Connected : ConnectionState.Warning,
                printers > 0 ? $"{printers} yazıcı" : "Yazıcı yok", string.Empty, string.Empty),
        ], DateTimeOffset.Now);
    }

    /// <summary>
    /// The statuses the till may move a delivery order to next, by the delivery library's rules
    /// for a change made at the POS: our courier goes on the way, a channel courier or a pickup is
    /// handed over; a channel courier's handed-over order is closed by the channel alone.
    /// </summary>
    private static IReadOnlyList<DeliveryOrderStatus> NextDeliveryStatuses(DeliveryOrderDto d) => d.Status switch
    {
        DeliveryOrderStatus.Received => [DeliveryOrderStatus.Accepted, DeliveryOrderStatus.Rejected, DeliveryOrderStatus.Cancelled],
        DeliveryOrderStatus.Accepted => [DeliveryOrderStatus.Preparing, DeliveryOrderStatus.Ready, DeliveryOrderStatus.Cancelled],
        DeliveryOrderStatus.Preparing => [DeliveryOrderStatus.Ready, DeliveryOrderStatus.Cancelled],
        DeliveryOrderStatus.Ready => d.Fulfillment == DeliveryFulfillment.Courier
            ? [DeliveryOrderStatus.OnTheWay, DeliveryOrderStatus.Cancelled]
            : [DeliveryOrderStatus.HandedToCourier, DeliveryOrderStatus.Cancelled],
        DeliveryOrderStatus.OnTheWay => [DeliveryOrderStatus.Delivered, DeliveryOrderStatus.Cancelled],
        DeliveryOrderStatus.HandedToCourier => d.Fulfillment == DeliveryFulfillment.Delivery ? [] : [DeliveryOrderStatus.Delivered],
        _ => [],
    };
}
