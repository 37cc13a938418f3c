/*
 * Thin asynchronous wrappers that turn each POS operation (orders and payments, customers, cash
 * sessions, reports and day close, users and roles, settings, devices, fiscal printer and print
 * jobs) into one HTTP call through the class's shared GetAsync, PostAsync, PutAsync, SendAsync,
 * SaveAsync and ExecuteOrderMutationAsync helpers. Each method picks a route, an optional request
 * body, an optional approval PIN, a timeout (null, PaymentTimeout, DayCloseTimeout or a fixed 30
 * seconds) and sometimes an idempotency token. Query strings are built by passing key/value tuples
 * to Query, with absent filters given as null values. Most methods return the deserialized DTO
 * unchanged; a few adapt the result: converting a missing order into an exception, a not-found
 * response into null, or a List into IReadOnlyList.
 */
using System.Globalization;
using System.Net.Http.Json;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// API istemcisi — IPosApi uçları.
/// </summary>
public sealed partial class PosApiClient
{
    // ---------------------------------------------------------------------
    // Siparişler ve ödemeler
    // ---------------------------------------------------------------------
    public async Task<OrderDto> CloseOrderAsync(Guid orderId, CancellationToken ct = default)
    {
        // Passes null as the second argument, so the order is closed through the job-aware path.
        // The outcome holds either the closed order or a pending fiscal job.
        var outcome = await CloseOrderWithJobAsync(orderId, null, ct).ConfigureAwait(false);
        // When the outcome carries no order, the caller gets a FiscalJobPendingException holding
        // the pending job rather than a null OrderDto. Callers that need to wait on the job must
        // catch it.
        return outcome.Order
               ?? throw new FiscalJobPendingException(outcome.Job);
    }

    /// <summary>
    /// Goes through SendAsync rather than PostAsync so it can attach the device identity and apply
    /// ConfigurePaymentRequest to the outgoing request. PaymentTimeout replaces the default
    /// timeout. The idempotency token, when given, is passed on so a repeated submit can be
    /// recognised.
    /// </summary>
    public Task<PaymentResponse> AddPaymentAsync(Guid orderId, AddPaymentRequest request, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default)
        => SendAsync<PaymentResponse>(HttpMethod.Post, ClientRoutes.OrderPayments(orderId), request,
            approvalPin, attachDevice: true, timeout: PaymentTimeout, configure: ConfigurePaymentRequest, ct: ct, idem: idem);

    /// <summary>
    /// Uses the longer PaymentTimeout and forwards the optional idempotency token like
    /// AddPaymentAsync, but sends no per-request configure callback. The response is the whole
    /// updated order rather than a payment.
    /// </summary>
    public Task<OrderDto> VoidPaymentAsync(Guid orderId, Guid paymentId, VoidPaymentRequest request,
        string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<OrderDto>(ClientRoutes.OrderPaymentVoid(orderId, paymentId), request,
            ct, approvalPin, timeout: PaymentTimeout, idem: idem);

    /// <summary>Siparişi iptal et (onay PIN'i ile).</summary>
    public Task<OrderDto> CancelOrderAsync(Guid orderId, CancelOrderRequest request,
        string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<OrderDto>(ClientRoutes.OrderCancel(orderId), request, ct, approvalPin,
            timeout: null, idem: idem);

    // ---------------------------------------------------------------------
    // Cariler
    // ---------------------------------------------------------------------
    /// <summary>Cari (müşteri) arama — terim ağırlıkla hanelerden oluşuyorsa telefonla arar.</summary>
    public Task<PagedResult<CustomerSummaryDto>> SearchCustomersAsync(string? term, CancellationToken ct = default)
    {
        // A null term becomes an empty string. The trimmed text is sent unchanged in both
        // branches; only the parameter key differs.
        var t = (term ?? string.Empty).Trim();
        var digits = new string(t.Where(char.IsDigit).ToArray());
        // En az 7 hane ve en fazla 3 hane dışı karakter — telefonla ara.
        var byPhone = digits.Length >= 7 && digits.Length >= t.Count(c => !char.IsWhiteSpace(c)) - 3;
        // Phone search needs at least 7 digits and no more than 3 non-digit, non-space characters.
        // For example, "0532 123 45 67" has 11 digits and 11 non-space characters, and 11 >= 8
        // selects phone. "Ali 5551234" has 7 digits and 10 non-space characters, and 7 >= 7
        // selects phone. "+90 (532) 123-4567" has 12 digits and 16 non-space characters, and 12 <
        // 13 falls back to the general search. The second tuple is a fixed pair added in both
        // cases.
        return GetAsync<PagedResult<CustomerSummaryDto>>(baa.gaz.Vq() + Query(
            byPhone ? (baa.gaz.axx(), t) : (baa.gaz.aZU(), t), (baa.gaz.aZr(), baa.gaz.aZu())), ct);
    }

    /// <summary>Carinin detayı.</summary>
    public Task<CustomerDto> GetCustomerAsync(Guid customerId, CancellationToken ct = default)
        => GetAsync<CustomerDto>($"{baa.gaz.Vq()}{baa.gaz.VP()}{customerId}", ct);

    /// <summary>Yeni cari oluştur.</summary>
    public Task<CustomerDto> CreateCustomerAsync(CustomerRequest request, CancellationToken ct = default)
        => PostAsync<CustomerDto>(baa.gaz.Vq(), request, ct, null, null, null);

    /// <summary>
    /// The route is built by string concatenation with the GUID's default "D" format. No approval
    /// PIN is sent for updates.
    /// </summary>
    public Task<CustomerDto> UpdateCustomerAsync(Guid customerId, CustomerRequest request,
        CancellationToken ct = default)
        => PutAsync<CustomerDto>($"{baa.gaz.Vq()}{baa.gaz.VP()}{customerId}", request, ct, null);

    /// <summary>Cariye adres ekle.</summary>
    public Task<CustomerDto> AddCustomerAddressAsync(Guid customerId, CustomerAddressRequest request,
        CancellationToken ct = default)
        => PostAsync<CustomerDto>(ClientRoutes.CustomerAddresses(customerId), request, ct, null, null, null);

    // ---------------------------------------------------------------------
    // Kasa oturumu
    // ---------------------------------------------------------------------
    public async Task<CashSessionDto?> GetCurrentCashSessionAsync(CancellationToken ct = default)
    {
        // A 404 here is an expected answer, not an error.
        try
        {
            // ConfigureAwait(false) keeps the continuation off the UI context. The exception
            // filter runs before the stack unwinds.
            return await GetAsync<CashSessionDto>(ClientRoutes.CashSessionCurrent, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsNotFound)
        {
            // Null means no session is currently open. Any other ApiException, or any other
            // exception type, still propagates.
            return null;
        }
    }

    /// <summary>
    /// The cash-session calls take an approval PIN, use the default timeout and send no idempotency
    /// token, so a retried call is sent as a new request.
    /// </summary>
    public Task<CashSessionDto> OpenCashSessionAsync(OpenCashSessionRequest request, string? approvalPin,
        CancellationToken ct = default)
        => PostAsync<CashSessionDto>(ClientRoutes.CashSessionOpen, request, ct, approvalPin, null, null);

    public Task<CashSessionDto> AddCashMovementAsync(Guid sessionId, CashMovementRequest request,
        string? approvalPin, CancellationToken ct = default)
        => PostAsync<CashSessionDto>(ClientRoutes.CashSessionMovements(sessionId), request,
            ct, approvalPin, null, null);

    public Task<CashSessionDto> CloseCashSessionAsync(Guid sessionId, CloseCashSessionRequest request,
        string? approvalPin, CancellationToken ct = default)
        => PostAsync<CashSessionDto>(ClientRoutes.CashSessionClose(sessionId), request,
            ct, approvalPin, null, null);

    // ---------------------------------------------------------------------
    // Raporlar ve gün sonu
    // ---------------------------------------------------------------------
    public Task<EndOfDayReportDto> GetXReportAsync(CancellationToken ct = default)
        => GetAsync<EndOfDayReportDto>(baa.gaz.aZV(), ct);

    /// <summary>
    /// A null date leaves the parameter value null, so no date is chosen on the client. Otherwise
    /// FormatDate gives the text form.
    /// </summary>
    public Task<EndOfDayReportDto> GetEndOfDayReportAsync(DateOnly? date, CancellationToken ct = default)
        => GetAsync<EndOfDayReportDto>(baa.gaz.aZv() + Query(
            (baa.gaz.aYo(), date.HasValue ? FormatDate(date.Value) : null)), ct);

    public Task<DayCloseStatusDto> GetDayCloseStatusAsync(CancellationToken ct = default)
        => GetAsync<DayCloseStatusDto>(baa.gaz.aZW(), ct);

    /// <summary>
    /// Unlike most calls, the approval PIN is a non-nullable string here. DayCloseTimeout replaces
    /// the default timeout because the operation covers several days.
    /// </summary>
    public Task<CloseAllDaysResultDto> CloseAllDaysAsync(CloseAllDaysRequest request, string approvalPin,
        CancellationToken ct = default)
        => PostAsync<CloseAllDaysResultDto>(baa.gaz.aZw(), request, ct, approvalPin,
            DayCloseTimeout, null);

    /// <summary>
    /// Sends no body and no PIN, but uses the same DayCloseTimeout as the manual close calls.
    /// </summary>
    public Task<AutoCloseResultDto> TriggerAutoCloseAsync(CancellationToken ct = default)
        => PostAsync<AutoCloseResultDto>(baa.gaz.aZX(), null, ct, null,
            DayCloseTimeout, null);

    public Task<BusinessDayDto> CloseDayAsync(CloseDayRequest request, string approvalPin, CancellationToken ct = default)
        => PostAsync<BusinessDayDto>(baa.gaz.aZx(), request, ct, approvalPin,
            DayCloseTimeout, null);

    /// <summary>
    /// Both dates are required and always sent. GetProductSalesReportAsync shares this route but
    /// takes optional filters.
    /// </summary>
    public Task<ProductSalesReportDto> GetProductSalesAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
        => GetAsync<ProductSalesReportDto>(baa.gaz.aZY() + Query(
            (baa.gaz.Ve(), FormatDate(from)),
            (baa.gaz.Vf(), FormatDate(to))), ct);

    /// <summary>
    /// Each optional filter becomes null when unset. Enum values are sent by member name only when
    /// they differ from their default, Ascending is sent only when true, and Top only when it is
    /// above zero (Top = 0 or null gives null). The last pair is always sent. Numbers use the
    /// invariant culture so the digits never depend on the workstation locale.
    /// </summary>
    public Task<ProductSalesReportDto> GetProductSalesReportAsync(ProductSalesQuery q,
        CancellationToken ct = default)
        => GetAsync<ProductSalesReportDto>(baa.gaz.aZY() + Query(
            (baa.gaz.Ve(), q.From.HasValue ? FormatDate(q.From.Value) : null),
            (baa.gaz.Vf(), q.To.HasValue ? FormatDate(q.To.Value) : null),
            (baa.gaz.Vh(), q.CategoryId?.ToString()),
            (baa.gaz.aZU(), string.IsNullOrWhiteSpace(q.Search) ? null : q.Search.Trim()),
            (baa.gaz.VI(),  q.UserId?.ToString()),
            (baa.gaz.aZy(),  q.OrderType?.ToString()),
            (baa.gaz.VH(),     q.AreaId?.ToString()),
            (baa.gaz.aZZ(), q.GroupBy != default ? q.GroupBy.ToString() : null),
            (baa.gaz.aZz(),  q.Sort != default ? q.Sort.ToString() : null),
            (baa.gaz.azA(),    q.Ascending ? baa.gaz.axV() : null),
            (baa.gaz.aza(),        q.Top is > 0 ? q.Top.Value.ToString(CultureInfo.InvariantCulture) : null),
            (baa.gaz.azB(),     baa.gaz.axV())
        ), ct);

    /// <summary>Kullanıcı bazlı satış raporu.</summary>
    public Task<UserSalesReportDto> GetUserSalesAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<UserSalesReportDto>(baa.gaz.azb() + Query(
            (baa.gaz.Ve(), FormatDate(from)),
            (baa.gaz.Vf(), FormatDate(to))), ct);

    // ---------------------------------------------------------------------
    // Kullanıcılar ve roller
    // ---------------------------------------------------------------------
    public async Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken ct = default)
        => await GetAsync<List<UserDto>>(baa.gaz.Vo(), ct).ConfigureAwait(false);

    /// <summary>
    /// Creates a user on the same base route that GetUsersAsync reads from, with no approval PIN.
    /// </summary>
    public Task<UserDto> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default)
        => PostAsync<UserDto>(baa.gaz.Vo(), request, ct, null, null, null);

    /// <summary>Kullanıcı güncelle.</summary>
    public Task<UserDto> UpdateUserAsync(Guid userId, UpdateUserRequest request, CancellationToken ct = default)
        => PutAsync<UserDto>($"{baa.gaz.Vo()}{baa.gaz.VP()}{userId}", request, ct, null);

    /// <summary>PIN sıfırla — onay PIN'i ile.</summary>
    public Task ResetPinAsync(Guid userId, ResetPinRequest request, string? approvalPin, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, ClientRoutes.UserResetPin(userId), request, approvalPin,
            attachDevice: true, timeout: null, ct: ct);

    /// <summary>
    /// These list methods are async because Task&lt;List&lt;T&gt;&gt; cannot be returned directly
    /// as Task&lt;IReadOnlyList&lt;T&gt;&gt;. Awaiting the list and returning it performs the
    /// conversion.
    /// </summary>
    public async Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default)
        => await GetAsync<List<RoleDto>>(baa.gaz.azC(), ct).ConfigureAwait(false);

    /// <summary>
    /// The nullable id is handed to SaveAsync together with the base route. This method does not
    /// decide between create and update itself.
    /// </summary>
    public Task<RoleDto> SaveRoleAsync(Guid? id, RoleRequest request, CancellationToken ct = default)
        => SaveAsync<RoleDto>(baa.gaz.azC(), id, request, ct);

    /// <summary>
    /// Returns the permission catalogue as a read-only list through the same await-and-convert
    /// pattern.
    /// </summary>
    public async Task<IReadOnlyList<PermissionInfoDto>> GetPermissionsAsync(CancellationToken ct = default)
        => await GetAsync<List<PermissionInfoDto>>(baa.gaz.BRQ(), ct).ConfigureAwait(false);

    // ---------------------------------------------------------------------
    // Ayarlar
    // ---------------------------------------------------------------------
    public Task<SettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => GetAsync<SettingsDto>(baa.gaz.azc(), ct);

    /// <summary>
    /// Settings are read and written on one route. Only the write carries an approval PIN.
    /// </summary>
    public Task<SettingsDto> UpdateSettingsAsync(UpdateSettingsRequest request, string? approvalPin,
        CancellationToken ct = default)
        => PutAsync<SettingsDto>(baa.gaz.azc(), request, ct, approvalPin);

    // ---------------------------------------------------------------------
    // Cihazlar, sipariş düzeltme ve mali belge
    // ---------------------------------------------------------------------
    public async Task<IReadOnlyList<DeviceDto>> GetDevicesAsync(CancellationToken ct = default)
        => await GetAsync<List<DeviceDto>>(baa.gaz.VQ(), ct).ConfigureAwait(false);

    /// <summary>Siparişi yeniden aç (onay PIN'i ile).</summary>
    public Task<OrderDto> ReopenOrderAsync(Guid orderId, string? approvalPin, CancellationToken ct = default)
        => PostAsync<OrderDto>(ClientRoutes.OrderReopen(orderId), null, ct, approvalPin, null, null);

    /// <summary>Mali kurtarma kararı (onay PIN'i ile).</summary>
    public Task<OrderDto> ResolveFiscalRecoveryAsync(Guid orderId, ResolveFiscalRecoveryRequest request,
        string? approvalPin, CancellationToken ct = default)
        => PostAsync<OrderDto>(ClientRoutes.FiscalRecoveryResolve(orderId), request,
            ct, approvalPin, PaymentTimeout, null);

    /// <summary>
    /// Shares PaymentTimeout with the payment and fiscal recovery calls, not the default timeout.
    /// </summary>
    public Task<OpenReceiptResolutionDto> ResolveOpenReceiptAsync(ResolveOpenReceiptRequest request,
        string? approvalPin, CancellationToken ct = default)
        => PostAsync<OpenReceiptResolutionDto>(baa.gaz.azD(), request, ct, approvalPin,
            PaymentTimeout, null);

    /// <summary>
    /// Uses PUT on the order's fiscal document route with no PIN. The full updated order is
    /// returned.
    /// </summary>
    public Task<OrderDto> SetFiscalDocumentAsync(Guid orderId, FiscalDocumentRequest request,
        CancellationToken ct = default)
        => PutAsync<OrderDto>(ClientRoutes.FiscalDocument(orderId), request, ct, null);

    /// <summary>
    /// A POST with a null body; the order id in the route is the only input.
    /// </summary>
    public Task<OrderDto> PrintBillAsync(Guid orderId, CancellationToken ct = default)
        => PostAsync<OrderDto>(ClientRoutes.PrintBill(orderId), null, ct, null, null, null);

    // ---------------------------------------------------------------------
    // Mali yazar kasa ve yazdırma
    // ---------------------------------------------------------------------
    public Task<FiscalStatusDto> GetFiscalStatusAsync(CancellationToken ct = default)
        => SendAsync<FiscalStatusDto>(HttpMethod.Get, baa.gaz.azd(), null, null, attachDevice: true,
            timeout: TimeSpan.FromSeconds(30), configure: null, ct: ct, idem: null);

    /// <summary>
    /// Taking the fiscal X report is a POST with no body, unlike the report reads above, and it
    /// waits up to PaymentTimeout.
    /// </summary>
    public Task<FiscalReportDto> FiscalXReportAsync(CancellationToken ct = default)
        => PostAsync<FiscalReportDto>(baa.gaz.azE(), null, ct, null, PaymentTimeout, null);

    /// <summary>
    /// take defaults to 31 and is formatted with the invariant culture. No range check is made
    /// here, so zero or negative values are sent as is.
    /// </summary>
    public async Task<IReadOnlyList<FiscalReportDto>> GetFiscalReportsAsync(int take = 31, CancellationToken ct = default)
        => await GetAsync<List<FiscalReportDto>>(baa.gaz.BRl() + Query(
            (baa.gaz.axv(), take.ToString(CultureInfo.InvariantCulture))), ct).ConfigureAwait(false);

    /// <summary>
    /// The same route serves reads and writes. SavePrintingSettingsAsync sends the whole DTO back
    /// as the PUT body.
    /// </summary>
    public Task<PrintingSettingsDto> GetPrintingSettingsAsync(CancellationToken ct = default)
        => GetAsync<PrintingSettingsDto>(baa.gaz.aze(), ct);

    public Task<PrintingSettingsDto> SavePrintingSettingsAsync(PrintingSettingsDto settings, CancellationToken ct = default)
        => PutAsync<PrintingSettingsDto>(baa.gaz.aze(), settings, ct, null);

    /// <summary>
    /// The POST is wrapped in a delegate, so it starts only when ExecuteOrderMutationAsync invokes
    /// it, keyed by the value from aya.
    /// </summary>
    public Task<BillPreviewDto> PreviewBillAsync(BillPreviewRequest request, CancellationToken ct = default)
        => ExecuteOrderMutationAsync(
            baa.gaz.aya(),
            () => PostAsync<BillPreviewDto>(baa.gaz.BRc(), request, ct, null, null, null));

    /// <summary>
    /// A null status gives a null parameter value. Otherwise the enum is sent by member name.
    /// </summary>
    public async Task<IReadOnlyList<PrintJobDto>> GetPrintJobsAsync(PrintJobStatus? status = null,
        CancellationToken ct = default)
        => await GetAsync<List<PrintJobDto>>(baa.gaz.Wd() + Query(
            (baa.gaz.Wk(), status?.ToString())), ct).ConfigureAwait(false);

    /// <summary>
    /// Sends an empty anonymous object as the body rather than null, so the POST carries serialized
    /// JSON content.
    /// </summary>
    public Task RetryPrintJobAsync(Guid jobId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, ClientRoutes.PrintJobRetry(jobId), new { }, null,
            attachDevice: true, timeout: null, ct: ct);

    /// <summary>
    /// Cancelling is an HTTP DELETE on the job's route with no body. It attaches the device like
    /// the retry call.
    /// </summary>
    public Task CancelPrintJobAsync(Guid jobId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, ClientRoutes.PrintJob(jobId), null, null,
            attachDevice: true, timeout: null, ct: ct);

    /// <summary>Yazdırma önizlemeleri.</summary>
    public async Task<IReadOnlyList<PrintPreviewDto>> GetPrintPreviewsAsync(int take = 20,
        CancellationToken ct = default)
        => await GetAsync<List<PrintPreviewDto>>(baa.gaz.BRq() + Query(
            (baa.gaz.axv(), take.ToString(CultureInfo.InvariantCulture))), ct).ConfigureAwait(false);

    /// <summary>Test çıktısı.</summary>
    public Task<PrintJobDto> TestPrintAsync(TestPrintRequest request, CancellationToken ct = default)
        => PostAsync<PrintJobDto>(baa.gaz.azF(), request, ct, null, null, null);

    /// <summary>Teslimat fişi çıktıları.</summary>
    public async Task<IReadOnlyList<DeliveryTicketPrintDto>> GetDeliveryTicketPrintsAsync(int take = 20,
        CancellationToken ct = default)
        => await ExecuteOrderMutationAsync(
            baa.gaz.axY(),
            () => GetAsync<List<DeliveryTicketPrintDto>>($"{baa.gaz.BRD()}{baa.gaz.BRd()}{take}", ct))
            .ConfigureAwait(false);
}
