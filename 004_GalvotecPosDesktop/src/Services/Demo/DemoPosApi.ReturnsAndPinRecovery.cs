using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Users;
using DomainMoney = Galvotec.Pos.Desktop.Domain.Money;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Demo mod icin sahte backend — tum API cagrilarinin yerini alir, ag yok.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public async Task<OrderFiscalReturnResponse> FiscalReturnAsync(Guid orderId, OrderFiscalReturnRequest request,
                                                                    string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // A caller retrying after a lost reply must pass the same token to hit the replay cache;
        // with no token a fresh key is made, so every call issues a new document.
        var key = (idem ?? IdempotencyToken.New()).Key;
        var lost = false;
        var response = await InAppAsync(() =>
        {
            // The replay check comes before authorization and validation, so a repeated key
            // returns the stored response even if the PIN or remaining quantities have changed
            // since.
            if (_fiscalReturnResponses.TryGetValue(key, out var replay)) return replay; // same key + same response
            var approver = Authorize(Permission.RefundPayment, approvalPin, countForErrors: true);
            var order = FindOrder(orderId);
            var lines = ReturnableLines(order);
            var outputs = request.Lines.Select(selection =>
            {
                var source = lines.FirstOrDefault(item => item.LineId == selection.LineId)
                    ?? throw Api(DemoData.ValidationFailed, Tr.T("demo.err.returnLineNotFound"), HttpStatusCode.BadRequest);
                // A null quantity returns everything still returnable on that line. Explicit
                // quantities must be above zero and no more than the remainder.
                var quantity = selection.Quantity ?? source.RemainingQuantity;
                if (quantity <= 0 || quantity > source.RemainingQuantity)
                    throw Api(DemoData.ValidationFailed, Tr.T("demo.err.returnQtyOut", source.Name, source.RemainingQuantity.ToString("0.###")),
                        HttpStatusCode.BadRequest);
                return new FiscalReturnLineDto(source.LineId, source.Name, quantity,
                    FiscalReturnMath.Amount(source, quantity));
            }).ToList();
            var grossReturn = outputs.Sum(item => item.Amount);
            // Fake cash capacity: order cash paid minus cash already returned.
            var cashCapacity = Math.Min(grossReturn, order.Payments.Where(p => !p.IsVoided && p.Type == PaymentType.Cash)
                .Sum(p => p.Amount) - _fiscalReturns.Where(r => r.OrderId == orderId).Sum(r => r.CashAmount));
            // The bridge reference uses the first six characters of the idempotency key, so the
            // key must be at least six characters long.
            var record = new FiscalReturnDto(Guid.NewGuid(), orderId, order.OrderNo, _today, order.TableNumber,
                order.FiscalSaleKey ?? order.MachineId, $"{order.BridgeMachineId}:FR-{key[..6]}",
                $"FR-{DateTime.Now:yyyyMMdd}{_receiptCounter++:D6}", grossReturn, cashCapacity, (grossReturn - cashCapacity), 0m,
                outputs, request.Reason, Session()!.FullName, approver?.FullName ?? Session()!.FullName, ReceiptProofMatched: !request.WithoutReceipt,
                request.WithoutReceipt, CashOutPending: false, DateTimeOffset.Now);
            _fiscalReturns.Add(record);
            DemoReturnsIssued++;
            var response = new OrderFiscalReturnResponse(ToDto(order), record,
                $"✅ {record.DocumentNo} — {DomainMoney.Format(grossReturn)} ✨", cashCapacity,
                grossReturn > cashCapacity, record.DocumentNo);
            _fiscalReturnResponses[key] = response;
            // The document is recorded and cached before the reply is dropped, so a retry with the
            // same key gets this same document back instead of issuing a second one. The flag
            // clears itself, so only one call is affected.
            if (DemoReturnLosesAnswer) { DemoReturnLosesAnswer = false; lost = true; }  // cevabi kaybet, belge sende kalir
            return response;
        });
        // Thrown outside InAppAsync so the state changes above are kept while the caller still
        // sees a network-style failure.
        if (lost) throw new HttpRequestException(Tr.T("demo.err.noResponseSub"));
        return response;
    }

    /// <summary>Demo PIN kurtariminda bulut baglantisinin var sayilip sayilmadigi.</summary>
    public bool DemoRecoveryCloudAvailable
    {
        get => _demoRecoveryCloudAvailable;
        set => _demoRecoveryCloudAvailable = value;
    }

    // --- PIN kurtarim demo yolu ---
    public Task<PinRecoveryOptionsDto> GetPinRecoveryOptionsAsync(DeviceCredentials device, CancellationToken ct = default) =>
        InAppAsync(GetPinRecoveryOptions);

    public Task<CloudPinRecoveryStartedDto> StartCloudPinRecoveryAsync(DeviceCredentials device, CancellationToken ct = default) =>
        InAppAsync(StartCloudPinRecovery);

    public Task<PinRecoveryTicketDto> VerifyCloudPinRecoveryAsync(DeviceCredentials device, Guid requestId,
        string code, CancellationToken ct = default) => InAppAsync(() =>
    {
        // Only the current outstanding request id is accepted. A stale or unknown id reads as an
        // expired ticket.
        if (_cloudRecoveryRequestId != requestId)
            throw Api(DemoData.RecoveryTicketGone, Tr.T("demo.err.ticketExpired"), HttpStatusCode.UnprocessableEntity);
        // Non-digit characters are removed before comparing, so spaces or dashes typed into the
        // code do not matter.
        if (new string(code.Where(char.IsAsciiDigit).ToArray()) != DemoData.RecoveryCodeWrong)
            throw Api(DemoData.FiscalInvalid, Tr.T("demo.err.recoveryCodeWrong"), HttpStatusCode.BadRequest);
        // Clearing the request id makes a cloud request single-use. Whichever of verify or
        // status-poll succeeds first consumes it.
        _cloudRecoveryRequestId = null;
        return Ticket(DemoData.RecoveryPurposeOperator);
    });

    public Task<CloudPinRecoveryStatusDto> GetCloudPinRecoveryStatusAsync(DeviceCredentials device,
        Guid requestId, CancellationToken ct = default) => InAppAsync(() =>
    {
        // An unknown id is reported as an invalid status rather than thrown, because this call is
        // polled.
        if (_cloudRecoveryRequestId != requestId) return new CloudPinRecoveryStatusDto(DemoData.RecoveryStatusInvalid, null);
        _cloudRecoveryRequestId = null;
        return new CloudPinRecoveryStatusDto(DemoData.RecoveryStatusApproved, Ticket(DemoData.RecoveryPurposeCloud));
    });

    public Task<PinRecoveryTicketDto> VerifyRecoveryCodeAsync(DeviceCredentials device, string code, CancellationToken ct = default) =>
        InAppAsync(() =>
        {
            // With no admin code created, recovery by admin code is refused outright.
            if (_adminRecoveryCode == null)
                throw Api(DemoData.ValidationFailed, Tr.T("demo.err.recoveryEmpty"), HttpStatusCode.UnprocessableEntity);
            if (NormalizeRecoveryCode(code) != NormalizeRecoveryCode(_adminRecoveryCode))
                throw Api(DemoData.FiscalInvalid, Tr.T("demo.err.recoveryCodeWrong"), HttpStatusCode.BadRequest);
            return Ticket(DemoData.RecoveryPurposeAdmin);
        });

    public Task<PinRecoveryCompletedDto> CompletePinRecoveryAsync(DeviceCredentials device, string ticket,
        Guid userId, string newPin, CancellationToken ct = default) => InAppAsync(() =>
    {
        // The ticket is removed before the expiry check, so a ticket is consumed even when it
        // turns out to be expired or the later checks fail.
        if (!_recoveryTickets.Remove(ticket, out var stored) || stored.Item2 < DateTimeOffset.Now)
            throw Api(DemoData.RecoveryTicketGone, Tr.T("demo.err.ticketExpired"), HttpStatusCode.UnprocessableEntity);
        var target = _users.GetValueOrDefault(userId);
        // Only an active user whose role holds the recovery-complete permission may be the target
        // of a recovery.
        if (target == null || !target.IsActive || !_roles[target.RoleId].Permissions.Contains(Permission.ManageUsers))
            throw Api(DemoData.RecoveryTargetNotEligible, Tr.T("demo.err.targetCannotReset"), HttpStatusCode.UnprocessableEntity);
        // PINs are unique across all users, because a PIN alone identifies who is logging in.
        if (_users.Values.Any(x => x.UserId != userId && x.Pin == newPin))
            throw Api(DemoData.PinConflict, Tr.T("demo.err.pinConflict"), HttpStatusCode.UnprocessableEntity);
        target.Pin = newPin;
        target.MustChangePin = false;
        // Clears the stored entry for this user so the new PIN takes effect right away.
        _pinFailures.Remove(userId);
        string? adminCode = null;
        // Using the admin code rotates it: a new code is issued and returned once, and the old one
        // stops working.
        if (stored.Item1 == DemoData.RecoveryPurposeAdmin)
        {
            adminCode = DemoData.RecoveryAdminPrefix + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant() + DemoData.RecoveryAdminSuffix;
            _adminRecoveryCode = adminCode;
            _adminRecoveryCodeAt = DateTimeOffset.Now;
        }
        return new PinRecoveryCompletedDto(target.FullName, stored.Item1, adminCode);
    });

    public Task<ResetPinResponse> ResetUserPinAsync(Guid userId, ResetPinRequest r, string? approvalPin,
        CancellationToken ct = default) => InAppAsync(() =>
    {
        Authorize(Permission.ManageUsers, approvalPin, countForErrors: false);
        var target = _users.GetValueOrDefault(userId)
            ?? throw Api(DemoData.NotFound, Tr.T("demo.err.userNotFound"), HttpStatusCode.NotFound);
        string? generated = null;
        var pin = r.NewPin;
        if (string.IsNullOrEmpty(pin))
        {
            // Draws a six-digit PIN. The upper bound is exclusive, so the range is 100000 to
            // 999998. It redraws until no user, including the target, already has that PIN.
            do pin = RandomNumberGenerator.GetInt32(100000, 999999).ToString(CultureInfo.InvariantCulture); while (_users.Values.Any(x => x.Pin == pin));
            generated = pin;
        }
        else if (_users.Values.Any(x => x.UserId != userId && x.Pin == pin))
            throw Api(DemoData.PinConflict, Tr.T("demo.err.pinConflict"), HttpStatusCode.UnprocessableEntity);
        target.Pin = pin;
        // Unlike recovery, an admin reset forces the user to choose a new PIN at next login.
        target.MustChangePin = true;
        _pinFailures.Remove(userId);
        return new ResetPinResponse(ToDto(target), generated);
    });

    public Task<AdminRecoveryCodeStatusDto> GetAdminRecoveryCodeStatusAsync(CancellationToken ct = default) =>
        InAppAsync(GetAdminRecoveryCodeStatus);

    public Task<AdminRecoveryCodeDto> CreateAdminRecoveryCodeAsync(string approvalPin, CancellationToken ct = default) =>
        InAppAsync(() =>
    {
        Authorize(Permission.ManageUsers, approvalPin, countForErrors: true);
        _adminRecoveryCode = DemoData.RecoveryAdminPrefix + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant() + DemoData.RecoveryAdminSuffix;
        _adminRecoveryCodeAt = DateTimeOffset.Now;
        return new AdminRecoveryCodeDto(_adminRecoveryCode, _adminRecoveryCodeAt.Value);
    });

    private PinRecoveryTicketDto Ticket(string purpose)
    {
        // Two GUIDs give a 64-character hex ticket. It is valid for ten minutes and stored
        // together with its purpose.
        var ticket = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var expires = DateTimeOffset.Now.AddMinutes(10);
        _recoveryTickets[ticket] = (purpose, expires);
        var users = _users.Values.Where(ActiveLogin).OrderBy(u => u.FullName).Select(ToLogin).ToList();
        return new PinRecoveryTicketDto(ticket, expires, purpose, users);
    }

    private decimal ResolveUnitPrice(Guid productId, Guid? portionId)
    {
        var product = _products.GetValueOrDefault(productId)
            ?? throw Api(DemoData.NotFound, Tr.T("demo.err.productNotFound"), HttpStatusCode.NotFound);
        // An explicit portion id that does not match any portion falls back to the product price.
        // With no id, the portion with the lowest sort order is used.
        var portion = portionId is { } id
            ? product.Portions.FirstOrDefault(x => x.Id == id)
            : product.Portions.OrderBy(x => x.SortOrder).FirstOrDefault();
        return portion?.Price ?? product.Price;
    }

    private decimal SumPrices(IEnumerable<Guid>? ids) =>
        (ids ?? Array.Empty<Guid>()).Sum(PriceOfModifier);

    // --- Set menu ---
    public Task<IReadOnlyList<SetMenuDto>> GetSetMenusAsync(bool includeInactive = false, CancellationToken ct = default) =>
        InAppAsync(() =>
        {
            // Called only for its session check. Without a session it throws before any menus are
            // listed.
            Session();
            return (IReadOnlyList<SetMenuDto>)_setMenus.Values.Where(m => includeInactive || m.IsActive)
                .OrderBy(m => m.Name, StringComparer.CurrentCulture).ToList();
        });

    public Task<SetMenuDto> SaveSetMenuAsync(Guid? id, SetMenuRequest r, CancellationToken ct = default) =>
        InAppAsync(() =>
        {
            Authorize(Permission.ManageMenu, approvalPin: null, countForErrors: false); // sozlesme: menu.manage
            if (string.IsNullOrWhiteSpace(r.Name))
                throw Api(DemoData.ValidationFailed, Tr.T("demo.err.setNameEmpty"), HttpStatusCode.UnprocessableEntity);
            if (r.PerPersonPrice <= 0 || r.Items.Count == 0)
                throw Api(DemoData.ValidationFailed, Tr.T("demo.err.setPriceOrContent"), HttpStatusCode.UnprocessableEntity);
            var items = r.Items.Select(i =>
            {
                var product = _products.GetValueOrDefault(i.ProductId)
                    ?? throw Api(DemoData.NotFound, Tr.T("demo.err.productNotFound"), HttpStatusCode.NotFound);
                return new SetMenuItemDto(product.Id, i.PortionId, product.Name,
                    i.PortionId is { } pid ? product.Portions.FirstOrDefault(x => x.Id == pid)?.Name : null,
                    i.Quantity, ResolveUnitPrice(product.Id, i.PortionId));
            }).ToList();
            var dto = new SetMenuDto(id ?? Guid.NewGuid(), r.Name.Trim(), r.PerPersonPrice, r.IsActive, items);
            _setMenus[dto.Id] = dto;
            return dto;
        });

    // --- On siparis (rezervasyon) ---
    public Task<ReservationPreOrderDto?> GetPreOrderAsync(Guid reservationId, CancellationToken ct = default) =>
        InAppAsync(() => _preOrders.GetValueOrDefault(reservationId));

    public Task<ReservationPreOrderDto> SavePreOrderAsync(Guid reservationId, ReservationPreOrderRequest req, CancellationToken ct = default) =>
        SavePreOrderAsync(reservationId, req, null, ct);

    public Task<ReservationPreOrderDto> SavePreOrderAsync(Guid reservationId, ReservationPreOrderRequest req,
        string? approvalPin, CancellationToken ct = default) =>
        InAppAsync(() =>
        {
            Authorize(Permission.ManageFloor, approvalPin, countForErrors: false);
            // A pre-order cannot be changed once the reservation is seated.
            if (_reservations.TryGetValue(reservationId, out var seated) && seated.Status == ReservationStatus.Arrived)
                throw Api(DemoData.ValidationFailed, Tr.T("demo.err.tableOperKitchen"), HttpStatusCode.UnprocessableEntity);
            var dto = PreOrderFrom(reservationId, req,
                ResolvePreOrderLines(req.Lines));
            _preOrders[reservationId] = dto;
            return dto;
        });

    public Task DeletePreOrderAsync(Guid reservationId, CancellationToken ct = default) =>
        InAppAsync(() =>
        {
            Authorize(Permission.ManageFloor, approvalPin: null, countForErrors: false);
            // A pre-order with a deposit that has not been refunded cannot be deleted. Deleting a
            // missing pre-order does nothing.
            if (_preOrders.TryGetValue(reservationId, out var existing)
                && existing.Deposit is { Refunded: false })
                throw Api(DemoData.ValidationFailed, Tr.T("demo.err.depositOpen"), HttpStatusCode.UnprocessableEntity);
            _preOrders.Remove(reservationId);
        });
}
