/*
 * Client-side HTTP calls to the POS back end for set menus, reservation summaries, untransferred
 * pre-orders, order deposits, notification and availability summaries, customer lists and order
 * customer labels. Most methods build a path from class constants, sometimes adding a query string
 * via Query, and pass it to the shared GetAsync or PatchAsync helpers. The deposit call instead
 * uses SendAsync with HMAC signing and reads the response body itself.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// When includeInactive is false, the bare set-menu path is sent; when true, the
    /// inactive-inclusion query suffix is appended.
    /// </summary>
    public async Task<IReadOnlyList<SetMenuDto>> GetSetMenusAsync(bool includeInactive, CancellationToken ct = default)
        => await GetAsync<List<SetMenuDto>>(PosSetMenusPath + (includeInactive ? PosIncludeInactiveQuery : string.Empty), ct)
            .ConfigureAwait(false);

    public async Task<ReservationSummaryDto> GetReservationSummaryAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Both dates use DateOnlyFormat with the invariant culture, so the query text does not
        // change with the machine's regional settings.
        string path = ReservationsSummaryPath +
            PosApiClient.Query(("from", from.ToString(DateOnlyFormat, CultureInfo.InvariantCulture)),
                               ("to", to.ToString(DateOnlyFormat, CultureInfo.InvariantCulture)));
        return await GetAsync<ReservationSummaryDto>(path, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<UntransferredPreOrderDto>> GetUntransferredPreOrdersAsync(
        Guid orderId, CancellationToken ct = default)
    {
        string path = UntransferredPreOrdersPath +
            PosApiClient.Query((OrderIdParam, orderId.ToString()));
        return await GetAsync<List<UntransferredPreOrderDto>>(path, ct).ConfigureAwait(false);
    }

    public async Task<OrderDepositDto?> FinalizeOrderDepositAsync(
        Guid orderId, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Post,
            Galvotec.Pos.Contracts.PosApi.Routes.OrderDeposit(orderId),
            hmacSigned: true,
            cancellationToken: ct).ConfigureAwait(false);
        // A 204 No Content reply becomes null, so callers must treat a missing deposit as a normal
        // outcome. Any other reply's body is read as JSON with the shared PosJson.Options before
        // the using block disposes the response.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        return await response.Content
            .ReadFromJsonAsync<OrderDepositDto>(PosJson.Options, ct).ConfigureAwait(false);
    }

    public async Task<NotificationSummaryDto> GetNotificationSummaryAsync(
        CancellationToken ct = default)
        => await GetAsync<NotificationSummaryDto>(NotificationsSummaryPath, ct).ConfigureAwait(false);

    /// <summary>
    /// Returns true only after the awaited call completes; any exception from the call propagates
    /// instead of producing a result.
    /// </summary>
    private async Task<bool> Guard(Func<Task> call)
    {
        await call().ConfigureAwait(false);
        return true;
    }

    public async Task<ProductAvailabilityOverviewDto> GetProductAvailabilityOverviewAsync(
        CancellationToken ct = default)
        => await GetAsync<ProductAvailabilityOverviewDto>(ProductsAvailabilityPath, ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<CustomerSummaryDto>> GetCustomersAsync(
        bool withBalance, CancellationToken ct = default)
    {
        var list = await GetAsync<List<CustomerSummaryDto>>(CustomersPath, ct).ConfigureAwait(false);
        // Filtering happens here, after the full list is fetched. Disabled accounts are always
        // dropped. With withBalance true, a balance of -5m is kept but 0m is removed.
        return list.Where(c => c.IsAccountEnabled && (!withBalance || c.AccountBalance != 0m)).ToArray();
    }

    /// <summary>
    /// orderId is formatted into OrderCustomerLabelPath, and a null name is sent as-is in the
    /// request body.
    /// </summary>
    public async Task<OrderDto> SetCustomerLabelAsync(
        Guid orderId, string? name, CancellationToken ct = default)
        => await PatchAsync<OrderDto>(string.Format(OrderCustomerLabelPath, orderId),
            new SetCustomerLabelRequest { Name = name }, ct).ConfigureAwait(false);
}
