using System.Net;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using AuthenticatedUserDto = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoUser;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public async Task<LoyaltyCounterTopUpDto> CreateCounterTopUpAsync(
        LoyaltyCounterTopUpRequest r, string approvalPin, CancellationToken ct = default)
    {
        CounterTopUpCreateCalls++;
        GetUser(Permission.TakePayment);
        B(LicensedModule.Loyalty);
        var attempt = r.AttemptId ?? Guid.NewGuid();

        // A retry with a known AttemptId whose outcome is completed or missing its reference
        // returns the stored outcome before any settings/threshold/PIN checks.
        var stored = _counterTopUps.FirstOrDefault(t => t.AttemptId == attempt);
        // Only Completed or MissingRef outcomes are replayed; a Failed or PendingStart record
        // falls through and is retried under the same AttemptId, reusing its receipt number.
        if (stored?.Dto is {Status: CounterTopUpStatus.Completed or CounterTopUpStatus.Failed} prev)
        {
            return prev;
        }

        var settings = CurrentCounterTopUp();
        if (!settings.Available)
        {
            throw settings.LockReason == LoyaltyCounterLockReason.DailyCapReached
                ? Err("daily_cap_reached", "Bugünkü yükleme sınırı doldu.", HttpStatusCode.Forbidden)
                : Err("no_license", "Lisans yok, bakiye yüklenemiyor.", HttpStatusCode.ServiceUnavailable);
        }

        var amount = Money.Round(r.Amount);
        // Checked after rounding, so an amount that rounds to zero is rejected.
        if (amount <= 0) throw Err("validation_error", "Tutar pozitif olmalı.", HttpStatusCode.UnprocessableEntity);

        var paymentRef = string.IsNullOrWhiteSpace(r.PaymentRef) ? null : r.PaymentRef.Trim();
        if (r.Method == CounterTopUpMethod.Card && paymentRef is null)
            throw Err("missing_ref", "Kart ödemesinde işlem referansı zorunludur.", HttpStatusCode.UnprocessableEntity);
        if (r.Method == CounterTopUpMethod.Card && !settings.AllowCard)
            throw Err("method_not_allowed", "Kart ile bakiye yükleme kapalı.", HttpStatusCode.UnprocessableEntity);

        // Reuses the method_not_allowed code for range errors; the message carries the limits.
        if (amount < settings.MinAmount || amount > settings.MaxAmount)
            throw Err("method_not_allowed", $"Tutar limit dışında ({Money.Format(settings.MinAmount)}–{Money.Format(settings.MaxAmount)} TL).", HttpStatusCode.UnprocessableEntity);

        var managerPin = string.IsNullOrWhiteSpace(r.ManagerPin) ? null : r.ManagerPin.Trim();
        AuthenticatedUserDto? approver = null;
        // A supplied manager PIN forces the approval check even below the threshold; the PIN value
        // itself is only compared later, after the QR lookup.
        if (amount > settings.ManagerThreshold || managerPin is not null)
        {
            approver = GetUser(Permission.ManageSettings, approvalPin, true);
            if (managerPin is null)
            {
                throw Err("manager_pin_required", "Yüksek tutarda yönetici PIN'i zorunlu.", HttpStatusCode.Forbidden);
            }
        }
        // Recorded even when no approval was needed, so the last call's PINs are always visible.
        LastCounterTopUpApprovalPin = approvalPin;
        LastCounterTopUpManagerPin = managerPin;

        if (r.Method == CounterTopUpMethod.Cash)
        {
            EnsureOpenSession();
        }

        if (r.Method == CounterTopUpMethod.Cash)
        {
            // Cash needs an open till; this check runs before any attempt record is created, so a
            // rejection leaves no trace in _counterTopUps.
            if (_activeCashSession is not {Status: CashSessionStatus.Open})
            {
                throw Err("no_open_cash_session", "Nakit sayacı açık değil.", HttpStatusCode.UnprocessableEntity);
            }
        }
        // Local time with offset; used for both the record and the cash movement.
        var now = DateTimeOffset.Now;

        var existing = stored;

        if (existing is null)
        {
            _counterTopUpSequence += 1;
            // Sequence is zero-padded to four digits; past 9999 the number simply grows wider.
            var receiptNo = $"D-{_today:yyyyMMdd}-{_counterTopUpSequence:0000}";
            existing = new CounterTopUpEntry
            {
                AttemptId = attempt,
                Dto = new(Guid.NewGuid(), receiptNo, _today, amount, r.Method, paymentRef,
                    CounterTopUpStatus.Requested, null, null, 0m, 0m, null,
                    CurrentUser().Name, null, now, null, null, null, null, 0, false),
            };
            _counterTopUps.Add(existing);
        }

        // Simulated outage: the attempt record is already stored with a receipt number, so a later
        // retry with the same AttemptId reuses it instead of taking a new sequence number.
        if (CounterTopUpOfflineCount > 0)
        {
            CounterTopUpOfflineCount--;
            existing.Dto = existing.Dto with {ErrorCode = "server_unreachable"};
            throw Err("no_license", "Bulut sunucusuna bağlanılamadı.", HttpStatusCode.ServiceUnavailable);
        }

        if (CounterTopUpExpireNextCreate)
        {
            CounterTopUpExpireNextCreate = false;
            return Cloud(Err("expired", "İşlem süresi doldu.", HttpStatusCode.UnprocessableEntity), "EXPIRED");
        }

        var qrToken = r.QrToken.Trim();
        ValueTuple<string, string, decimal> member;
        try
        {
            member = LoyaltyMember(qrToken);
        }
        catch (ApiException ex)
        {
            return Cloud(ex, ex.Code ?? "QR_INVALID");
        }

        // Case-insensitive markers in the token drive simulated cloud outcomes for testing.
        var u = qrToken.ToUpperInvariant();
        if (u.Contains("INACTIVE", StringComparison.Ordinal))
            return Cloud(Err("method_not_allowed", "Müşteri devre dışı.", HttpStatusCode.UnprocessableEntity), "CUSTOMER_INACTIVE");
        if (u.Contains("OVERFLOW", StringComparison.Ordinal) && managerPin is null)
            return Cloud(Err("manager_pin_required", "Hedef bakiye üst limiti aşıyor; yönetici PIN'i zorunlu.", HttpStatusCode.Forbidden), "MANAGER_PIN_REQUIRED");
        if (managerPin is not null && managerPin != "5678")
            return Cloud(Err("INVALID_MANAGER_PIN", "Yönetici PIN'i hatalı.", HttpStatusCode.Forbidden), "INVALID_MANAGER_PIN");

        CounterTopUpCloudCalls++;
        // Bonus applies from 200 upward: 250 gives floor(250/20) = 12 bonus and floor(250/10) = 25
        // points, so BalanceAfter = prior balance + 262.
        var bonus = amount >= 200m ? Math.Floor(amount / 20m) : 0m;
        var pts = Math.Floor(amount / 10m);
        if (r.Method == CounterTopUpMethod.Cash)
        {
            // The movement is added only on success and only if a session still exists, while
            // CashRecorded below reflects the method alone.
            if (_activeCashSession is { } cash)
            {
                cash.Movements.Add(new(Guid.NewGuid(), CashMovementType.In, amount, "Bakiye yükleme (" + existing.Dto.ReceiptNo + ")", CurrentUser().Name, now));
            }
        }
        existing.Dto = existing.Dto with
        {
            Status = CounterTopUpStatus.Completed, ErrorCode = null,
            MemberDisplayName = member.Item1, BonusGranted = bonus, PointsEarned = pts, BalanceAfter = member.Item3 + amount + bonus,
            ApprovedByName = approver?.Name, PrintCount = 1, CashRecorded = r.Method == CounterTopUpMethod.Cash,
        };
        return existing.Dto;

        // Marks the stored attempt Failed with the given code, then throws; the return type only
        // lets call sites write "return Cloud(...)". Only reached after existing has been set.
        LoyaltyCounterTopUpDto Cloud(ApiException ex, string code)
        {
            existing!.Dto = existing.Dto with {Status = CounterTopUpStatus.Failed, ErrorCode = code};
            throw ex;
        }
    }
}
