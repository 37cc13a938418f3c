/*
 * Client-side calls to the POS server for customer-display media, backup integrity, end-of-day
 * printing, floor areas and tables, menu edits, customer statements, branch sync, order edits,
 * device pairing, and fiscal cancel, return and reconciliation. Each method builds a route, often
 * by filling a template with an id, adds query parameters through Query, and hands the route to
 * the shared SendAsync, GetAsync, PostAsync or PutAsync helpers. Those calls may also pass an
 * idempotency token, an approval PIN or a longer timeout. Most fiscal calls go through a PostAsync
 * overload that takes a route key and a delegate, and the real HTTP request is made inside that
 * delegate. A few reads return null instead of throwing when the answer is not-found,
 * missing-endpoint or no-content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.CustomerDisplay;
using static Galvotec.Pos.Contracts.PosApi;
using Galvotec.Pos.Contracts.Reports;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// Streams a media file to the server as a raw octet-stream body and returns the display
    /// configuration the server sends back. The caller keeps ownership of the stream and must leave
    /// it open until this returns.
    /// </summary>
    public async Task<CustomerDisplayConfigDto> UploadCustomerDisplayMediaAsync(
        CustomerDisplayMediaKind kind, Stream source, string fileName, CancellationToken ct = default)
    {
        // The response is declared outside the try so that the using block below can dispose it
        // once the size-limit filter has had its chance to run.
        HttpResponseMessage response;
        try
        {
            // Only the bare file name is sent, so "C:\media\promo.mp4" goes out as "promo.mp4".
            // The kind is sent as its enum name, and the upload gets the longer MediaTimeout.
            response = await SendAsync(HttpMethod.Post, ClientApiRoutes.CustomerDisplayMedia
                                                        + Query((ClientApiRoutes.QueryParam.Kind, kind.ToString()),
                                                                (ClientApiRoutes.QueryParam.FileName, System.IO.Path.GetFileName(fileName))),
                onRequest: req =>
                {
                    // The body is read from the stream's current position with a 64 * 1024 =
                    // 65,536-byte buffer. The content is built inside onRequest so it is attached
                    // to the request that SendAsync creates.
                    var content = new StreamContent(source, 64 * 1024);
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    // For a seekable stream the length is the unread remainder: a 10,000-byte
                    // stream at position 2,000 declares 8,000 bytes. A non-seekable stream leaves
                    // the length unset.
                    if (source.CanSeek)
                        content.Headers.ContentLength = source.Length - source.Position;
                    req.Content = content;
                },
                ct: ct, qosTimeout: MediaTimeout).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.RequestEntityTooLarge)
        {
            // A 413 answer is rethrown with the same status, code and trace id but a user-facing
            // message about the media being too large. Every other ApiException passes through
            // unchanged.
            throw new ApiException(ex.Status, ex.Code, "Medya dosyası çok büyük.", ex.TraceId, null);
        }

        using (response)
        {
            // A body that deserializes to null is reported as an ApiException with code
            // "empty_response", so callers never receive a null configuration.
            return await response.Content.ReadFromJsonAsync<CustomerDisplayConfigDto>(PosJson.Options, ct).ConfigureAwait(false)
                   ?? throw new ApiException(response.StatusCode, "empty_response", "Boş müşteri ekranı yanıtı.");
        }
    }

    /// <summary>
    /// Deletes one media item, putting the id in the path in Guid's default hyphenated form.
    /// </summary>
    public Task DeleteCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"{ClientApiRoutes.CustomerDisplayMedia}/{id}", throwOnMissing: true, ct: ct);

    /// <summary>
    /// Returns the raw bytes of one media item, or null when the server reports it as not found, so
    /// callers must handle a missing item without catching.
    /// </summary>
    public async Task<byte[]?> GetCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            // Uses the same MediaTimeout as the upload, and the response is disposed only after
            // the whole body has been buffered into the array.
            using var response = await SendAsync(HttpMethod.Get, $"{ClientApiRoutes.CustomerDisplayMedia}/{id}", ct: ct, qosTimeout: MediaTimeout).ConfigureAwait(false);
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsNotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the exception reports the endpoint itself as missing.
    /// Any other failure still throws.
    /// </summary>
    public async Task<BackupIntegrityDto?> GetBackupIntegrityAsync(CancellationToken ct = default)
    {
        try
        {
            return await GetAsync<BackupIntegrityDto>(Routes.BackupIntegrity, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsEndpointMissing)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends an empty JSON object as the body. The PIN travels through PostAsync's approvalPin
    /// argument, not inside the body.
    /// </summary>
    public Task<BackupIntegrityDto> ConfirmSuspiciousDeletionAsync(string approvalPin, CancellationToken ct = default)
        => PostAsync<BackupIntegrityDto>(ClientApiRoutes.BackupConfirmSuspiciousDeletion, new { }, ct,
            approvalPin: approvalPin);

    /// <summary>
    /// Posts an empty object and returns the updated integrity state. No PIN or idempotency token
    /// is sent.
    /// </summary>
    public Task<BackupIntegrityDto> AcknowledgeAutoRestoreAsync(CancellationToken ct = default)
        => PostAsync<BackupIntegrityDto>(ClientApiRoutes.BackupAcknowledgeAutoRestore, new { }, ct);

    /// <summary>
    /// A null businessDate is sent as-is in the request body.
    /// </summary>
    public Task<BusinessDayDto> PrintEndOfDayAsync(DateOnly? businessDate, CancellationToken ct = default)
        => PostAsync<BusinessDayDto>(ClientApiRoutes.ReportsEndOfDayPrint, new PrintEndOfDayRequest { BusinessDate = businessDate }, ct);

    /// <summary>
    /// Fills a template's format placeholder with the id using invariant culture, so the Guid text
    /// does not depend on the machine's culture settings.
    /// </summary>
    private static string Id(string template, Guid id) => string.Format(System.Globalization.CultureInfo.InvariantCulture, template, id);

    /// <summary>
    /// Both area-creating posts accept an optional idempotency token and pass it straight through
    /// to PostAsync.
    /// </summary>
    public Task<Contracts.Floor.AreaDto> QuickTablesAsync(Contracts.Floor.QuickTablesRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<Contracts.Floor.AreaDto>(ClientApiRoutes.AreasQuick, request, ct, idem: idem);

    public Task<Contracts.Floor.AreaDto> CopyAreaAsync(Guid areaId, Contracts.Floor.CopyAreaRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<Contracts.Floor.AreaDto>(Id(Routes.AreaCopyTemplate, areaId), request, ct, idem: idem);

    /// <summary>Confirm=false ⇒ dolu masa varsa 409 floor.area_has_occupied; dolayısıyla kullanıcı uyarılabilir. Confirm=true ⇒ zorla siler (masalar + oturumlar).</summary>
    public Task DeleteAreaAsync(Guid areaId, bool confirm = false, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"{ClientApiRoutes.AreaTemplate.Replace("{id}", areaId.ToString())}"
            + (confirm ? ClientApiRoutes.QueryConfirmTrue : string.Empty), throwOnMissing: true, ct: ct);

    /// <summary>Confirm=false ⇒ dolu masa varsa 409 floor.table_occupied; kullanıcı uyarılır. Confirm=true ⇒ zorla siler.</summary>
    public Task DeleteTableAsync(Guid tableId, bool confirm = false, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"{ClientApiRoutes.TableTemplate.Replace("{id}", tableId.ToString())}"
            + (confirm ? ClientApiRoutes.QueryConfirmTrue : string.Empty), throwOnMissing: true, ct: ct);

    // Dolu masayı sil yerine pasifleştir/aktifleştir:
    public Task<Contracts.Floor.TableDto> DeactivateTableAsync(Guid tableId, CancellationToken ct = default) => PostAsync<Contracts.Floor.TableDto>(Routes.TableDeactivate(tableId), null, ct);
    /// <summary>
    /// Activation mirrors DeactivateTableAsync above: a body-less POST to a per-table route that
    /// returns the updated table.
    /// </summary>
    public Task<Contracts.Floor.TableDto> ActivateTableAsync(Guid tableId, CancellationToken ct = default) => PostAsync<Contracts.Floor.TableDto>(Routes.TableActivate(tableId), null, ct);
    /// <summary>
    /// The method awaits and returns the List directly, because a Task of List cannot be returned
    /// as a Task of IReadOnlyList without that step.
    /// </summary>
    public async Task<IReadOnlyList<Contracts.Floor.TableDto>> GetPassiveTablesAsync(CancellationToken ct = default)
        => await GetAsync<List<Contracts.Floor.TableDto>>(ClientApiRoutes.TableListPassive, ct).ConfigureAwait(false);

    /// <summary>
    /// Applies a batch of menu changes in one POST. The optional token is forwarded for idempotent
    /// retries.
    /// </summary>
    public Task<Contracts.Menu.MenuBulkResultDto> ApplyMenuBulkAsync(Contracts.Menu.MenuBulkRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<Contracts.Menu.MenuBulkResultDto>(Routes.MenuBulk, request, ct, idem: idem);

    // Sürükle-bırak sıralama (PUT — idempotency gerekmez).
    public Task ReorderCategoriesAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, ClientApiRoutes.MenuCategoriesReorder, new Contracts.Menu.ReorderRequest { Ids = ids.ToList() }, ct: ct);
    /// <summary>
    /// The id list is copied with ToList into the request, and its order is sent as given.
    /// </summary>
    public Task ReorderProductsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, ClientApiRoutes.MenuProductsReorder, new Contracts.Menu.ReorderRequest { Ids = ids.ToList() }, ct: ct);

    /// <summary>
    /// A price change is a POST with an optional idempotency token, unlike the PUT-based reorder
    /// calls above.
    /// </summary>
    public Task<Contracts.Menu.PriceChangeResultDto> ChangePricesAsync(Contracts.Menu.PriceChangeRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<Contracts.Menu.PriceChangeResultDto>(ClientApiRoutes.MenuPrices, request, ct, idem: idem);

    // Kalıcı silme (pasif ürün/kategoriler için).
    public Task<Contracts.Menu.MenuDeleteResultDto> DeleteProductPermanentAsync(Guid productId, CancellationToken ct = default)
        => SendAsync<Contracts.Menu.MenuDeleteResultDto>(HttpMethod.Delete, Id(ClientApiRoutes.MenuProductDeletePermanentTemplate, productId), ct: ct);
    /// <summary>
    /// Permanent deletes use SendAsync with DELETE but read a result DTO, unlike the area and table
    /// deletes, which return no body.
    /// </summary>
    public Task<Contracts.Menu.MenuDeleteResultDto> DeleteCategoryPermanentAsync(Guid categoryId, CancellationToken ct = default)
        => SendAsync<Contracts.Menu.MenuDeleteResultDto>(HttpMethod.Delete, Id(ClientApiRoutes.MenuCategoryDeletePermanentTemplate, categoryId), ct: ct);
    /// <summary>
    /// Replaces the product set of one modifier group through a PUT whose route is filled by Id.
    /// </summary>
    public Task<Contracts.Menu.ModifierGroupProductsResultDto> SetModifierGroupProductsAsync(Guid groupId, Contracts.Menu.ModifierGroupProductsRequest request, CancellationToken ct = default)
        => SendAsync<Contracts.Menu.ModifierGroupProductsResultDto>(HttpMethod.Put, Id(Routes.ModifierGroupProductsTemplate, groupId), request, ct: ct);

    /// <summary>
    /// Formats a date with DateOnlyFormat in invariant culture. A null date yields null so that
    /// Query receives a null value.
    /// </summary>
    private static string? FormatDate(DateOnly? d)
        => d.HasValue ? d.Value.ToString(DateOnlyFormat, System.Globalization.CultureInfo.InvariantCulture) : null;

    public Task<Contracts.Customers.CustomerAccountStatementDto> GetAccountStatementAsync(Guid customerId, DateOnly? from, DateOnly? to, CancellationToken ct = default)
        // Sayfalı uçta boy parametresi gönderilmezse sunucunun
        // varsayılanı (100) bir ay için yetersiz kalır.
        => GetAsync<Contracts.Customers.CustomerAccountStatementDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, ClientApiRoutes.CustomerStatementTemplate, customerId)
            + Query((ClientApiRoutes.QueryParam.FromDate, FormatDate(from)),
                    (ClientApiRoutes.QueryParam.ToDate, FormatDate(to)),
                    (ClientApiRoutes.QueryParam.PageSize, StatementPageSize.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            ct);

    /// <summary>
    /// The awaited List is returned as IReadOnlyList, for the same reason as GetPassiveTablesAsync.
    /// </summary>
    public async Task<IReadOnlyList<Contracts.Delivery.DeliveryCourierDto>> GetDeliveryCouriersAsync(CancellationToken ct = default)
        => await GetAsync<List<Contracts.Delivery.DeliveryCourierDto>>(Routes.DeliveryCouriers, ct).ConfigureAwait(false);
    /// <summary>
    /// Reads the sync status with GET on the same route that SyncBranchNowAsync posts to.
    /// </summary>
    public Task<Contracts.MultiBranch.BranchSyncStatusDto> GetBranchSyncAsync(CancellationToken ct = default)
        => GetAsync<Contracts.MultiBranch.BranchSyncStatusDto>(Routes.BranchSync, ct);

    /// <summary>
    /// Starts a sync with a body-less POST and allows 90 seconds for the answer.
    /// </summary>
    public Task<Contracts.MultiBranch.BranchSyncStatusDto> SyncBranchNowAsync(CancellationToken ct = default)
        => PostAsync<Contracts.MultiBranch.BranchSyncStatusDto>(Routes.BranchSync, null, ct,
            qosTimeout: TimeSpan.FromSeconds(90));

    /// <summary>
    /// Returns null when the server answers 204 No Content, meaning no package is waiting.
    /// </summary>
    public async Task<Contracts.MultiBranch.PendingMenuPackageDto?> GetPendingMenuPackageAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, ClientApiRoutes.BranchSyncPendingMenu, throwOnMissing: true, ct: ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;

        // A 200 response is deserialized. A JSON null body would also come back as null here.
        return await response.Content.ReadFromJsonAsync<Contracts.MultiBranch.PendingMenuPackageDto>(PosJson.Options, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applying a package is allowed 120 seconds, the longest timeout in this file.
    /// </summary>
    public Task<Contracts.MultiBranch.MenuPackageImportResultDto> ApplyPendingMenuPackageAsync(CancellationToken ct = default)
        => PostAsync<Contracts.MultiBranch.MenuPackageImportResultDto>(
            ClientApiRoutes.BranchSyncPendingMenuApply, null, ct, qosTimeout: TimeSpan.FromSeconds(120));

    /// <summary>
    /// Sends DELETE to the same route the pending package is read from, discarding it without
    /// applying it.
    /// </summary>
    public Task DismissPendingMenuPackageAsync(CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, ClientApiRoutes.BranchSyncPendingMenu, throwOnMissing: true, ct: ct);

    /// <summary>
    /// Uses PATCH on the order route, where the template's "{id}" token is replaced with the order
    /// id.
    /// </summary>
    public Task<Contracts.Orders.OrderDto> UpdateOrderInfoAsync(Guid orderId, Contracts.Orders.UpdateOrderInfoRequest request, CancellationToken ct = default)
        => SendAsync<Contracts.Orders.OrderDto>(HttpMethod.Patch, $"{ClientApiRoutes.OrderTemplate.Replace("{id}", orderId.ToString())}", request, ct: ct);
    /// <summary>
    /// Uses PUT on the order route plus "/customer" and returns the updated order.
    /// </summary>
    public Task<Contracts.Orders.OrderDto> SetOrderCustomerAsync(Guid orderId, Contracts.Orders.SetCustomerRequest request, CancellationToken ct = default)
        => PutAsync<Contracts.Orders.OrderDto>($"{ClientApiRoutes.OrderTemplate.Replace("{id}", orderId.ToString())}/customer", request, ct);

    /// <summary>
    /// A null kind is sent as DeviceKind.Desktop. The station is sent as given, including null.
    /// </summary>
    public Task<Galvotec.Pos.Desktop.Services.Setup.PairingCodeDto> CreatePairingCodeAsync(Contracts.DeviceKind? kind = null, string? station = null, CancellationToken ct = default)
        => PostAsync<Galvotec.Pos.Desktop.Services.Setup.PairingCodeDto>(ClientApiRoutes.PairingAdminCreate, new Contracts.Pairing.PairingCodeRequest { Kind = kind ?? Contracts.DeviceKind.Desktop, Station = station }, ct);

    /// <summary>
    /// The real request is a DELETE made inside the delegate, wrapped by the delegate overload of
    /// PostAsync with false as its last argument.
    /// </summary>
    public Task CancelPairingCodeAsync(CancellationToken ct = default)
        => PostAsync<bool>(ClientApiRoutes.PairingAdminCancel, async () =>
        {
            // The bool result only satisfies the generic delegate signature. The caller receives a
            // plain Task.
            await SendAsync(HttpMethod.Delete, ClientApiRoutes.PairingAdminCancel, throwOnMissing: true, ct: ct).ConfigureAwait(false);
            return true;
        }, false);

    /// <summary>
    /// Formats a template with the id in invariant culture, in the same way as Id above.
    /// </summary>
    private static string FormatId(string template, Guid id) => string.Format(System.Globalization.CultureInfo.InvariantCulture, template, id);

    /// <summary>
    /// Convenience overload that checks the whole order by passing no payment id.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid orderId, CancellationToken ct = default)
        => CheckFiscalCancelAsync(orderId, null, ct);

    /// <summary>
    /// When a payment id is given, it is appended as "?paymentId=" in hyphenated "D" form.
    /// Otherwise the bare order route is used.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid orderId, Guid? paymentId, CancellationToken ct)
    {
        // The read goes through the PostAsync overload keyed by ClientApiRoutes.FiscalCancel, which calls
        // the delegate. It is not a direct GET.
        return PostAsync<Contracts.Fiscal.FiscalCancelCheckDto>(ClientApiRoutes.FiscalCancel, () =>
            GetAsync<Contracts.Fiscal.FiscalCancelCheckDto>(
                FormatId(ClientApiRoutes.FiscalCancelOrderTemplate, orderId)
                + (paymentId is { } p ? "?paymentId=" + p.ToString("D", System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
                ct));
    }

    /// <summary>
    /// When the caller supplies no token, a fresh one is created on each call, so a retry shares a
    /// token only if the caller passes the same one again.
    /// </summary>
    public Task<Contracts.Fiscal.OrderFiscalCancelResponse> FiscalCancelAsync(
        Guid orderId, Contracts.Fiscal.OrderFiscalCancelRequest request,
        string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // The cancel POST carries the approval PIN and uses FiscalCancelTimeout.
        return PostAsync<Contracts.Fiscal.OrderFiscalCancelResponse>(ClientApiRoutes.FiscalCancel, () =>
            PostAsync<Contracts.Fiscal.OrderFiscalCancelResponse>(
                FormatId(ClientApiRoutes.FiscalCancelOrderTemplate, orderId),
                request, ct, approvalPin: approvalPin, qosTimeout: FiscalCancelTimeout,
                idem: idem ?? IdempotencyToken.New()));
    }

    /// <summary>
    /// Unlike the cancel check, this takes no payment id and always checks the whole order.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalReturnCheckDto> CheckFiscalReturnAsync(Guid orderId, CancellationToken ct = default)
    {
        return PostAsync<Contracts.Fiscal.FiscalReturnCheckDto>(ClientApiRoutes.FiscalReturn, () =>
            GetAsync<Contracts.Fiscal.FiscalReturnCheckDto>(FormatId(ClientApiRoutes.FiscalReturnOrderTemplate, orderId), ct));
    }

    /// <summary>
    /// FiscalReturnAsync reuses FiscalCancelTimeout for its inner POST.
    /// </summary>
    public Task<Contracts.Fiscal.OrderFiscalReturnResponse> FiscalReturnAsync(
        Guid orderId, Contracts.Fiscal.OrderFiscalReturnRequest request,
        string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // This follows the same pattern as FiscalCancelAsync, but is keyed by ClientApiRoutes.FiscalReturn
        // and its own order route.
        return PostAsync<Contracts.Fiscal.OrderFiscalReturnResponse>(ClientApiRoutes.FiscalReturn, () =>
            PostAsync<Contracts.Fiscal.OrderFiscalReturnResponse>(
                FormatId(ClientApiRoutes.FiscalReturnOrderTemplate, orderId),
                request, ct, approvalPin: approvalPin, qosTimeout: FiscalCancelTimeout,
                idem: idem ?? IdempotencyToken.New()));
    }

    /// <summary>
    /// Aborts an in-progress fiscal payment with a body-less POST that is allowed 25 seconds. It
    /// does not go through a delegate wrapper.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalAbortResultDto> AbortFiscalPaymentAsync(Guid orderId, CancellationToken ct = default)
        => PostAsync<Contracts.Fiscal.FiscalAbortResultDto>(
            FormatId(ClientApiRoutes.FiscalAbortPaymentTemplate, orderId), null, ct,
            qosTimeout: TimeSpan.FromSeconds(25));

    /// <summary>
    /// Uses PaymentTimeout rather than FiscalCancelTimeout, and sends no idempotency token.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalDeviceQueryResultDto> QueryFiscalDeviceAsync(
        Guid orderId,
        Contracts.Fiscal.FiscalDeviceQueryRequest request,
        string? approvalPin,
        CancellationToken ct = default)
    {
        // The device query is keyed by ClientApiRoutes.FiscalCancel, like the cancellation calls, and it
        // carries the approval PIN.
        return PostAsync<Contracts.Fiscal.FiscalDeviceQueryResultDto>(ClientApiRoutes.FiscalCancel, () =>
            PostAsync<Contracts.Fiscal.FiscalDeviceQueryResultDto>(
                FormatId(ClientApiRoutes.FiscalQueryTemplate, orderId),
                request, ct, approvalPin: approvalPin, qosTimeout: PaymentTimeout));
    }

    public Task<IReadOnlyList<Contracts.Fiscal.FiscalCancellationDto>> GetFiscalCancellationsAsync(
        DateOnly? businessDate = null, CancellationToken ct = default)
    {
        // The query string is built from the business date. A null date gives the value null to
        // Query.
        return PostAsync<IReadOnlyList<Contracts.Fiscal.FiscalCancellationDto>>(ClientApiRoutes.FiscalCancel, () =>
            GetAsync<IReadOnlyList<Contracts.Fiscal.FiscalCancellationDto>>(
                PosApi.Routes.FiscalCancellations + Query((ClientApiRoutes.QueryParam.BusinessDate, businessDate?.ToString(DateOnlyFormat, System.Globalization.CultureInfo.InvariantCulture))),
                ct));
    }

    /// <summary>
    /// Starts a reconciliation run with a body-less POST under FiscalCancelTimeout, wrapped under
    /// the FiscalCancel key.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalReconciliationRunDto> RunFiscalReconciliationAsync(
        CancellationToken ct = default)
    {
        return PostAsync<Contracts.Fiscal.FiscalReconciliationRunDto>(ClientApiRoutes.FiscalCancel, () =>
            PostAsync<Contracts.Fiscal.FiscalReconciliationRunDto>(
                ClientApiRoutes.FiscalReconciliationRun, null, ct, qosTimeout: FiscalCancelTimeout));
    }

    /// <summary>
    /// Reads the latest run, optionally filtered by business date. This call passes null as the
    /// extra last argument to the delegate overload.
    /// </summary>
    public Task<Contracts.Fiscal.FiscalReconciliationRunDto> GetLatestFiscalReconciliationAsync(
        DateOnly? businessDate = null, CancellationToken ct = default)
    {
        return PostAsync<Contracts.Fiscal.FiscalReconciliationRunDto>(ClientApiRoutes.FiscalCancel, () =>
            GetAsync<Contracts.Fiscal.FiscalReconciliationRunDto>(
                ClientApiRoutes.FiscalReconciliationLatest + Query((ClientApiRoutes.QueryParam.BusinessDate,
                    businessDate?.ToString(DateOnlyFormat, System.Globalization.CultureInfo.InvariantCulture))),
                ct),
            null);
    }

    public Task<Contracts.Fiscal.FiscalReconciliationResolveResultDto> ResolveFiscalReconciliationItemAsync(
        Guid itemId,
        Contracts.Fiscal.ResolveFiscalReconciliationItemRequest request,
        string? approvalPin,
        CancellationToken ct = default)
    {
        // Resolving an item takes an approval PIN and runs under the same ClientApiRoutes.FiscalCancel key
        // as the other fiscal calls.
        return PostAsync<Contracts.Fiscal.FiscalReconciliationResolveResultDto>(ClientApiRoutes.FiscalCancel, () =>
            PostAsync<Contracts.Fiscal.FiscalReconciliationResolveResultDto>(
                FormatId(ClientApiRoutes.FiscalReconciliationResolveTemplate, itemId),
                request, ct, approvalPin: approvalPin, qosTimeout: PaymentTimeout));
    }
}
