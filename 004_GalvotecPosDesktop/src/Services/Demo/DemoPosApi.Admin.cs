/*
 * An in-memory demo of the administrative side of the POS API, covering order cancellation with
 * fiscal and refund checks, customer search and upkeep, device pairing codes and a simulated Pavo
 * fiscal device. Most operations run inside Op and call Me() first to resolve the current user.
 * They then read or replace entries in shared in-memory state such as _customers, the order rows
 * returned by Need and _roles. Customer records are immutable DTOs, so every edit builds a new
 * record with "with" and stores it back under the same id. In Pavo device mode, cancellation first
 * stamps open payments with a receipt through DemoFis and only then checks refund rules.
 */
using System.Globalization;
using System.Net;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Pairing;
using OrderRow = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;
using DeviceKind = Galvotec.Pos.Contracts.DeviceKind;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// The idempotency key is built from the order id, so it is scoped to this order's
    /// cancellation.
    /// </summary>
    public Task<OrderDto> CancelOrderAsync(Guid orderId, CancelOrderRequest r, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default)
        => Op(() => Idem(idem, $"cancel:{orderId}", () =>
        {
            var row = Need(orderId);
            // The check runs before DemoFis and before any permission check, so an order whose
            // fiscal state is unclear is refused with no changes made to it.
            if (row.FiscalRecoveryRequired)
                throw Http("Fiscal kayıt belirsiz — iptal edilemez", "FISCAL_INCOMPLETE",
                    HttpStatusCode.UnprocessableEntity);
            // DemoFis runs before the payment checks. In Pavo device mode it gives every open
            // payment without a receipt a receipt number, so the fiscalized-payment check below
            // then matches any open payment.
            DemoFis(row);
            // This relies on the enum order of LineStatus. Only lines from Sent through Ready
            // count as consumed and make VoidLine approval mandatory.
            // It is checked before any payment is voided, so a refusal leaves the payments live.
            var anyConsumed = row.Lines.Any(l => l.Status is >= LineStatus.SentToKitchen and <= LineStatus.Ready);
            Require(Permission.OrderVoid, approvalPin, anyConsumed);
            // Orders without live payments skip refund handling entirely and go straight to
            // voiding their lines.
            if (row.Payments.Any(p => !p.IsVoided))
            {
                // Open payments are refunded only when the request opts in; without that flag the
                // whole cancel fails with 422 and nothing is changed.
                if (!r.RefundUnfiscalizedPayments)
                    throw Http("Paralı sipariş iptali açık istek gerektirir",
                        "OPEN_SESSION_EXISTS", HttpStatusCode.UnprocessableEntity);
                // Fiskallaşmış ödeme varsa iade onayı da gerekir (422).
                if (row.Payments.Any(p => !p.IsVoided && p.FiscalReceiptNo is not null))
                    throw Http("Fiskallaşmış ödemeyi iptal/iade için manager onayı gerekir",
                        "REFUND_APPROVAL_REQUIRED", HttpStatusCode.UnprocessableEntity);
                Require(Permission.RefundPayment, approvalPin, true);
                // Each live payment is replaced by a voided copy whose reason carries the cancel
                // reason. UndoOnAccount then runs on that voided copy, and payments that were
                // already voided are left untouched.
                for (var i = 0; i < row.Payments.Count; i++)
                    if (!row.Payments[i].IsVoided)
                    {
                        row.Payments[i] = row.Payments[i] with { IsVoided = true, VoidReason = "iptal-iade: " + r.Reason };
                        UndoOnAccount(row.Payments[i]);
                    }
            }
            var me = Me();
            // Lines that are already voided keep their original reason, approver and time.
            foreach (var l in row.Lines.Where(l => l.Status != LineStatus.Voided))
            {
                // Only lines still in Added state are marked as having no consumption to reverse.
                // Every later status, including those past Ready, sets ConsumptionReversed to
                // true.
                l.ConsumptionReversed = l.Status != LineStatus.Added;
                l.Status = LineStatus.Voided;
                l.VoidReason = r.Reason;
                l.ApprovedUserId = me.Id;
                l.VoidedAt = DateTimeOffset.Now;
            }
            row.Status = OrderStatus.Cancelled;
            row.CancellationReason = r.Reason;
            row.ClosedAt = DateTimeOffset.Now;
            Audit(row, "order-cancelled");
            return Copy(row);
        }));

    public Task<PagedResult<CustomerSummaryDto>> SearchCustomersAsync(
        string? term, CancellationToken ct = default)
        => Op(() =>
        {
            Me();
            // A null term becomes empty, and an empty term matches every active customer.
            var t = (term ?? string.Empty).Trim();
            // For example, the term "0532 12" yields the digits "053212", which are then matched
            // against stored phones with an ordinal substring search.
            var digits = new string(t.Where(char.IsDigit).ToArray());
            // Telefon araması yalnız ≥3 haneli rakam dizisiyle eşleşir.
            var matches = _customers.Values
                .Where(c => c.IsActive && (t.Length == 0
                    || Money.Turkish.CompareInfo.IndexOf(c.Name, t, CompareOptions.IgnoreCase) >= 0
                    || (digits.Length >= 3 && c.Phone is not null
                        && c.Phone.Contains(digits, StringComparison.Ordinal))))
                .OrderBy(c => c.Name).Take(30)
                .Select(c => new CustomerSummaryDto(c.Id, c.Name,
                    DemoMask(c.Phone), c.AccountBalance, c.IsAccountEnabled)).ToList();
            // The total is the count after Take(30), so it never exceeds 30 even when more
            // customers match.
            return new PagedResult<CustomerSummaryDto>(matches, 1, 30, matches.Count);
        });

    /// <summary>
    /// Keeps the first five and last two characters and stars the middle; phones shorter than seven
    /// characters, null or empty are returned as they are.
    /// </summary>
    private static string? DemoMask(string? phone)
    {
        if (string.IsNullOrEmpty(phone) || phone.Length < 7) return phone;
        // For example, an 11-character phone gets 11 - 7 = 4 stars between its first five and last
        // two characters, while a 7-character phone gets no stars at all.
        return phone[..5] + new string('*', phone.Length - 7) + phone[^2..];
    }

    public Task<CustomerDto> GetCustomerAsync(
        Guid customerId, CancellationToken ct = default)
        => Op(() =>
        {
            Me();
            return _customers.GetValueOrDefault(customerId)
                ?? throw Http("Kayıt bulunamadı", "KEY_NOT_FOUND", HttpStatusCode.NotFound);
        });

    public Task<CustomerDto> CreateCustomerAsync(
        CustomerRequest r, CancellationToken ct = default)
        => Op(() =>
        {
            // Basic customers need only OrderCreate. The account flag and credit limit are checked
            // separately against ManageCustomers.
            Require(Permission.OrderCreate, null, false);
            if (string.IsNullOrWhiteSpace(r.Name))
                throw Http("Ad/başlık zorunlu", "VALIDATION_FAILED",
                    HttpStatusCode.BadRequest);
            // Cari açmak/limit koymak ayrıca cari yönetimi yetkisi ister.
            if ((r.IsAccountEnabled || r.CreditLimit is not null)
                && !_roles[Me().UserId].Permissions.Contains(Permission.ManageCustomers))
                throw Http("Cari hesap açma/limit yetkiniz yok", "FORBIDDEN",
                    HttpStatusCode.Forbidden);
            // New customers start with a zero balance, as active and with no addresses.
            var dto = new CustomerDto(Guid.NewGuid(), r.Name.Trim(), r.Phone, r.Email,
                r.Note, r.IsAccountEnabled, 0m, r.CreditLimit, true,
                Array.Empty<CustomerAddressDto>());
            _customers[dto.Id] = dto;
            return dto;
        });

    public Task<PagedResult<CustomerSummaryDto>> SearchAccountCustomersAsync(
        string? term, bool withBalance, CancellationToken ct = default)
        => Op(() =>
        {
            Me();
            var t = (term ?? string.Empty).Trim();
            // SearchCustomersAsync ile aynı eşleşme kuralı.
            var digits = new string(t.Where(char.IsDigit).ToArray());
            var matches = _customers.Values
                .Where(c => c.IsActive && c.IsAccountEnabled
                    && (!withBalance || c.AccountBalance != 0)
                    && (t.Length == 0
                        || Money.Turkish.CompareInfo.IndexOf(c.Name, t, CompareOptions.IgnoreCase) >= 0
                        || (digits.Length >= 3 && c.Phone is not null
                            && c.Phone.Contains(digits, StringComparison.Ordinal))))
                .OrderBy(c => c.Name).Take(200)
                .Select(c => new CustomerSummaryDto(c.Id, c.Name,
                    DemoMask(c.Phone), c.AccountBalance, c.IsAccountEnabled)).ToList();
            // The page size and the cap are both 200; as in SearchCustomersAsync, the total is the
            // count of the capped list.
            return new PagedResult<CustomerSummaryDto>(matches, 1, 200, matches.Count);
        });

    public Task<CustomerDto> UpdateCustomerAsync(
        Guid customerId, CustomerRequest r, CancellationToken ct = default)
        => Op(() =>
        {
            Require(Permission.ManageCustomers, null, false);
            var cur = _customers.GetValueOrDefault(customerId)
                ?? throw Http("Kayıt bulunamadı", "KEY_NOT_FOUND", HttpStatusCode.NotFound);
            if (string.IsNullOrWhiteSpace(r.Name))
                throw Http("Ad/başlık zorunlu", "VALIDATION_FAILED",
                    HttpStatusCode.BadRequest);
            // Id, AccountBalance and Addresses are carried over from the current record, and every
            // other editable field is replaced from the request.
            var dto = cur with
            {
                Name = r.Name.Trim(), Phone = r.Phone, Email = r.Email, Note = r.Note,
                IsAccountEnabled = r.IsAccountEnabled, CreditLimit = r.CreditLimit,
                IsActive = r.IsActive,
            };
            _customers[cur.Id] = dto;
            return dto;
        });

    public Task<CustomerDto> AddCustomerAddressAsync(
        Guid customerId, CustomerAddressRequest r, CancellationToken ct = default)
        => Op(() =>
        {
            Require(Permission.OrderCreate, null, false);
            var cur = _customers.GetValueOrDefault(customerId)
                ?? throw Http("Kayıt bulunamadı", "KEY_NOT_FOUND", HttpStatusCode.NotFound);
            var addr = new CustomerAddressDto(Guid.NewGuid(), r.Title, r.AddressLine,
                r.District, r.City, r.Directions);
            // A new address list is built and the record is replaced, so a DTO returned earlier
            // still holds the old list.
            var dto = cur with
            {
                Addresses = cur.Addresses.Append(addr).ToList(),
            };
            _customers[cur.Id] = dto;
            return dto;
        });

    // Son eşleme isteğinin cihaz tipi ve istasyonu.
    public (DeviceKind? Kind, string? Station)? LastPairingRequest
    {
        get => _lastPairingRequest;
        private set => _lastPairingRequest = value;
    }

    /// <summary>
    /// Counts calls to CancelPairingCodeAsync, stored in the field you; the cancel call changes
    /// nothing else.
    /// </summary>
    public int CancelledPairingCodes
    {
        get => you;
        private set => you = value;
    }

    public Task CancelPairingCodeAsync(CancellationToken ct = default)
    {
        CancelledPairingCodes++;
        return Task.CompletedTask;
    }

    public Task<PairingCodeDto> CreatePairingCodeAsync(
        DeviceKind? kind = null, string? station = null, CancellationToken ct = default)
    {
        // The station is kept only for KitchenDisplay devices. For every other kind, a blank or given
        // station becomes null.
        station = kind == DeviceKind.KitchenDisplay && !string.IsNullOrWhiteSpace(station)
            ? station!.Trim() : null;
        // The stored pair records the station after normalization, not as it was passed in.
        LastPairingRequest = (kind, station);
        // The single target value serves both as the pairing URL list and as the URL encoded in
        // the setup QR.
        var url = new[] { DemoPavoConnectionService.Target };
        // A QR code and a device id are produced only when a device kind is given.
        var qr = kind.HasValue
            ? PairingProtocol.BuildQr(url, HostingLifecycle.ManualPairingCode,
                DemoPavoConnectionService.DeviceId, kind, station)
            : null;
        // Waiter handhelds and requests with no kind get one fixed setup value, and every other
        // kind gets the other.
        var setup = GarsonSetupCode.Encode(10,
            kind is null or DeviceKind.WaiterHandheld ? (ushort)0x4B1D : (ushort)0x4B1C,
            DemoPavoConnectionService.DeviceId);
        return Task.FromResult(new PairingCodeDto(
            HostingLifecycle.ManualPairingCode, DateTimeOffset.Now.AddMinutes(10),
            url, kind is null ? null : DemoPavoConnectionService.DeviceId, qr,
            kind, station, setup,
            DateTimeOffset.Now.Add(GarsonSetupCode.Lifetime),
            GarsonSetupCode.BuildQr(setup, url[0])));
    }

    // ---------------- Pavo simülasyonu ----------------
    public DemoPavoScenario PavoScenario
    {
        get => _pavoScenario;
        set => _pavoScenario = value;
    }

    /// <summary>Cihazda fiskal iptal tuşu simülasyonu: siparişi cihazdan
    /// iptal edilmiş olarak işaretler.</summary>
    public void SimulatePavoDeviceCancel(Guid orderId)
    {
        lock (_lock) _pavoCancelledOrders.Add(orderId);
    }

    /// <summary>
    /// Receipts are simulated only when the fiscal mode is Device and the vendor is the Pavo demo
    /// target.
    /// </summary>
    private bool DemoPavo => _fiscalMode == FiscalMode.Device
        && _fiscalVendor == DemoPavoConnectionService.Target;

    /// <summary>Demo Pavo fişi: fişsiz açık ödemelere fiş numarası ve
    /// satış anahtarı yazar.</summary>
    private void DemoFis(OrderRow row)
    {
        if (!DemoPavo) return;
        // The "N" format gives 32 hex characters, so taking the first 12 always fits. Today's date
        // and the order number follow them.
        row.SaleKey = row.Id.ToString("N").Substring(0, 12)
            + DateTime.Now.ToString("yyyyMMdd") + row.OrderNo;
        // The counter is padded to three digits and advances on each call, so two receipts within
        // the same minute still differ.
        row.ReceiptNo = "FIS-" + DateTime.Now.ToString("yyMMddHHmm") + (_receiptCounter++).ToString("000");
        var pk = "тнŜяьʜ" + row.ReceiptNo[^6..];
        // Payments that are null, voided or already fiscalized are skipped, so a payment keeps the
        // first receipt it received.
        for (var i = 0; i < row.Payments.Count; i++)
        {
            var p = row.Payments[i];
            if (p is null || p.IsVoided || p.FiscalReceiptNo is not null) continue;
            row.Payments[i] = p with
            {
                FiscalReceiptNo = row.ReceiptNo,
                FiscalSaleKey = row.SaleKey,
                FiscalSaleNumber = pk,
            };
        }
    }

    public Task<FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid orderId,
        CancellationToken ct = default)
        => CheckFiscalCancelAsync(orderId, null, ct);

    public Task<FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid orderId,
        Guid? paymentId, CancellationToken ct)
        => Op(() =>
        {
            var me = Me();
            var row = Need(orderId);
            // Ödeme başına: yalnız o ödemenin fişiyle uğraşılır.
            if (paymentId is { } sec
                && FindRefundablePayment(row, sec) is { } pay)
            {
                var (rP, wP) = PaymentRefundBlock(row);
                var payProofs = ProofsFor(row, pay);
                // Readiness is true when PaymentRefundBlock reports no blocking reason, and the
                // amount is the sum of that payment's proofs.
                return new FiscalCancelCheckDto(row.Id,
                    rP is null, rP, wP,
                    payProofs.Sum(p => p.Amount),
                    payProofs,
                    _fiscalCancelPolicy.RequireReceiptProof,
                    _roles[me.RoleId].Permissions.Contains(Permission.FiscalCancelWithoutReceipt),
                    false, null,
                    300,
                    pay.FiscalReceiptNo, pay.FiscalSaleKey,
                    _fiscalCancelPolicy);
            }
            var (ready, why) = FiscalCancelBlock(row);
            // Pending customer reversals are joined with " — " into one message, which is null
            // when there are none.
            var ev = PendingCustomerReversals(row, me);
            return new FiscalCancelCheckDto(row.Id,
                ready is null, ready, why,
                Totals(row).Total,
                row.Payments.Where(p => !p.IsVoided).ToList(),
                _fiscalCancelPolicy.RequireReceiptProof,
                _roles[me.RoleId].Permissions.Contains(Permission.FiscalCancelWithoutReceipt),
                ev.Count > 0, ev.Count > 0 ? string.Join(" — ", ev) : null,
                300,
                row.ReceiptNo, row.SaleKey,
                _fiscalCancelPolicy);
        });

    public async Task<OrderFiscalCancelResponse> FiscalCancelAsync(Guid orderId,
        OrderFiscalCancelRequest request, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // A positive CardDelay is doubled before the cancel runs, and the wait can be cancelled
        // through ct.
        if (CardDelay > TimeSpan.Zero) await Task.Delay(CardDelay * 2, ct);
        return await FiscalCancel(orderId, request, approvalPin);
    }
}
