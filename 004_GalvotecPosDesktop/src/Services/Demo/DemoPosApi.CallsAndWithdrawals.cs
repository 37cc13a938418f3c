using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// <see cref="IPosApi"/> sözleşmesini bellekte uygulayan servis — desktop demo modunun arka ucu.
/// Karşılanamayan istek anlamlı bir hatayla reddedilir (<see cref="PosApiException"/>).
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ===== Bildirim Kutusu =====

    /// <inheritdoc />
    public Task<IncomingCallListDto> GetIncomingCallsAsync(bool missedOnly, int take = 50,
        CancellationToken ct = default) =>
        Ok(() =>
        {
            RequirePermission(Permission.OrderCreate);
            var filtered = _incomingCalls
                .Where(c => !missedOnly || c.Status == IncomingCallStatus.Missed)
                .OrderByDescending(c => c.ReceivedAt)
                .Take(take).ToList();
            // The missed count covers all calls, not just the returned page, so the badge stays
            // right when take cuts the list.
            return new IncomingCallListDto(filtered,
                _incomingCalls.Count(c => c.Status == IncomingCallStatus.Missed));
        });

    /// <inheritdoc />
    public Task<CallerIdSettingsDto> GetCallerIdSettingsAsync(CancellationToken ct = default) =>
        Ok(() => _callerIdSettings);

    /// <inheritdoc />
    public Task<CallerIdSettingsDto> SaveCallerIdSettingsAsync(CallerIdSettingsDto settings,
        CancellationToken ct = default) =>
        Ok(() =>
        {
            RequirePermission(Permission.ManageSettings);
            // Retention must be between 1 and 365 days inclusive; anything outside is rejected
            // before the settings are replaced.
            if (settings.RetentionDays is < 1 or > 365)
                throw Fail("VALIDATION_FAILED", C.Get(-1715594961), HttpStatusCode.BadRequest);
            return _callerIdSettings = settings;
        });

    /// <inheritdoc />
    public Task<CallerIdStatusDto> GetCallerIdStatusAsync(CancellationToken ct = default) =>
        Ok(DemoCallerIdStatus);

    /// <inheritdoc />
    public Task<IncomingCallDto> SendTestCallAsync(TestCallRequest request, CancellationToken ct = default) =>
        Ok(() =>
        {
            RequirePermission(Permission.OrderCreate);
            // A blank phone cycles through the sample numbers; the counter only grows, and the
            // modulo keeps the index in range.
            var (phone, line) = string.IsNullOrWhiteSpace(request.Phone)
                ? SampleCallers[_testCallIndex++ % SampleCallers.Length]
                : (request.Phone, request.Line);
            var call = DemoCall(phone, line);
            _incomingCalls.Add(call);
            // The call is stored before the event is raised, so listeners that reload the list
            // already see it.
            _realtime?.EmitIncomingCall(call);
            return call;
        });

    /// <summary>Demo ilk izlenim — listede önceden kaçırılmış bir çağrı görünsün.</summary>
    internal void SeedEvents()
    {
        _incomingCalls.Add(DemoCall(C.Get(321846), 1) with
        {
            Status = IncomingCallStatus.Missed,
            ReceivedAt = DateTimeOffset.Now.AddMinutes(-18),
        });
    }

    /// <inheritdoc />
    public Task<IncomingCallOrderDraftDto> OpenIncomingCallOrderAsync(Guid callId,
        IncomingCallOpenOrderRequest request, CancellationToken ct = default) =>
        Ok(() => OpenIncomingCall(callId, request));

    /// <inheritdoc />
    public Task DismissIncomingCallAsync(Guid callId, CancellationToken ct = default) =>
        Ok(() => Set(callId, IncomingCallStatus.Missed, IncomingCallStatus.Ringing));

    /// <inheritdoc />
    public Task MarkIncomingCallCalledBackAsync(Guid callId, CancellationToken ct = default) =>
        Ok(() => Set(callId, IncomingCallStatus.CalledBack, IncomingCallStatus.Missed));

    /// <summary>Çağrı durumu geçişi — yalnız beklenen eski durumdan geçer; başka durumdaki
    /// kayıt değiştirilmez.</summary>
    private void Set(Guid id, IncomingCallStatus next, IncomingCallStatus onlyFrom)
    {
        // Unknown ids throw instead of being ignored; a known id in an unexpected state returns
        // quietly with no event emitted.
        var i = TryIndexOf(id);
        if (_incomingCalls[i].Status != onlyFrom)
        {
            return;
        }
        _incomingCalls[i] = _incomingCalls[i] with { Status = next, HandledAt = DateTimeOffset.Now };
        // Canlı akış: diğer ekranlar da eşitlensin.
        _realtime?.EmitCallChanged(
            new IncomingCallChangedEvent(id, next, null, DateTimeOffset.Now));
    }

    /// <summary>Çağrı kaydını bulur — yoksa <see cref="PosApiException"/>.</summary>
    private int TryIndexOf(Guid id)
    {
        var i = _incomingCalls.FindIndex(c => c.Id == id);
        return i >= 0 ? i : throw Fail("NOT_FOUND", C.Get(-1715594733), HttpStatusCode.NotFound);
    }

    /// <summary>Örnek bir gelen çağrı kaydı — numara kayıtlı müşteriyle eşleşirse müşterinin
    /// bilgileri ve son üç siparişi eklenir.</summary>
    private IncomingCallDto DemoCall(string phone, int line)
    {
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // 10 haneli numaraya ülke kodu eklenir; 09 ile başlayan 12 haneli numarada baştaki
        // iki hanenin yerine ülke kodu yazılır.
        var matchDigits = digits.Length == 10 ? $"90{digits}"
            : digits.StartsWith("09", StringComparison.Ordinal) && digits.Length == 12
                ? $"90{digits[2..]}" : digits;
        // Matching compares the caller's digits, leading zeros trimmed, as a suffix of the stored
        // phone's digits, so stored numbers written with or without country code or punctuation
        // still match; the first customer whose number ends that way wins.
        var customer = _customers.Values.FirstOrDefault(c =>
            c.Phone != null && new string(c.Phone.Where(char.IsAsciiDigit).ToArray())
                .EndsWith((digits.Length == 10 ? digits : matchDigits).TrimStart('0'), StringComparison.Ordinal));
        // Only the three newest orders are listed, each summarised by its total of quantity times
        // price and its first three lines.
        List<IncomingCallOrderDto> recent = customer == null ? new()
            : _orders.Values.Where(o => o.CustomerId == customer.Id)
                .OrderByDescending(o => o.OpenedAt).Take(3)
                .Select(o => new IncomingCallOrderDto(o.Id, o.Number, o.OpenedAt, o.Type,
                    o.Lines.Sum(l => l.Quantity * l.Price),
                    string.Join(C.Get(-1715594950), o.Lines.Take(3).Select(l => $"{l.Quantity:0.#}×{l.Item.Name}")))).ToList();

        // Kayıtlı müşterinin siparişi yoksa iki örnek geçmiş sipariş gösterilir.
        if (customer is not null && recent.Count == 0)
        {
            recent = new List<IncomingCallOrderDto>
            {
                new(Guid.NewGuid(), 412, DateTimeOffset.Now.AddDays(-3).Date
                        .AddHours(20).AddMinutes(14), OrderType.Delivery, 486m,
                    C.Get(-1715594618)),
                new(Guid.NewGuid(), 377, DateTimeOffset.Now.AddDays(-10).Date
                        .AddHours(13).AddMinutes(2), OrderType.Delivery, 312m,
                    C.Get(-1715594868)),
            };
        }
        // PhoneText is grouped 4-3-2-2 only when the normalised number has exactly 11 digits; any
        // other length is shown as the raw digit string.
        return new IncomingCallDto
        {
            Id = Guid.NewGuid(),
            Line = line,
            LineName = line >= 1 && line <= _callerIdSettings.LineNames.Count
                ? _callerIdSettings.LineNames[line - 1] : $"Hat {line}",
            PhoneText = matchDigits.Length == 11 ? $"{matchDigits[..4]} {matchDigits.Substring(4, 3)} {matchDigits.Substring(7, 2)} {matchDigits[9..]}" : matchDigits,
            PhoneValid = matchDigits.Length >= 10,
            ReceivedAt = DateTimeOffset.Now,
            Status = IncomingCallStatus.Ringing,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name,
            CustomerNote = customer?.Name == C.Get(999351935) ? C.Get(527377288) : null,
            CustomerOrderCount = customer == null ? 0 : 14,
            CustomerAccountBalance = customer is { IsAccountEnabled: true } ? customer.AccountBalance : null,
            Addresses = [..(customer?.Addresses.ToList()) ?? []],
            RecentOrders = recent,
            Zone = customer == null ? CallZoneStatus.OutOfZone : CallZoneStatus.InZone,
            ZoneAddressId = customer?.Addresses.FirstOrDefault()?.Id,
            IsTest = true,
        };
    }

    /// <summary>Açık demo kasa oturumu — kimlik verilmişse o oturum olmalıdır; açık oturum
    /// yoksa ya da kimlik tutmazsa <see cref="PosApiException"/>.</summary>
    private DemoCashSession SessionFor(Guid? sessionId = null)
    {
        // With no id any open session is accepted; with an id it must match the open one.
        if (_activeCashSession != null && (sessionId == null || _activeCashSession.Id == sessionId))
        {
            return _activeCashSession;
        }
        throw Fail("DEMO_STATE", C.Get(-1715594559), HttpStatusCode.UnprocessableEntity);
    }

    // ===== Kasa para çekişleri =====

    /// <summary>Para çekişi — onay eşiği aşılırsa ek yetki ve PIN istenir.</summary>
    public Task<CashSessionDto> AddCashWithdrawalAsync(Guid sessionId, CashWithdrawalRequest r,
        string? approvalPin, CancellationToken ct = default) =>
        Ok(() =>
        {
            // Eşik üstü çekiş ek onay ister; 0/null eşik sınırsızdır.
            var needsApproval = _withdrawalApprovalLimit is > 0 && r.Amount > _withdrawalApprovalLimit;
            // Above the limit the approver must hold settings permission and supply a PIN;
            // otherwise cash-adjust permission is enough.
            var approver = needsApproval
                ? RequirePermission(Permission.ManageSettings, approvalPin, true)
                : RequirePermission(Permission.OwnerCash, approvalPin);
            // Permission is checked before the session lookup, so a caller without rights is
            // refused even when no session is open.
            var session = SessionFor(sessionId);
            var current = CurrentUser().DisplayName;
            var movementId = Guid.NewGuid();
            var createdAt = DateTimeOffset.Now;
            session.Movements.Add(new CashMovementDto(movementId, CashMovementType.Out,
                r.Amount, C.Get(-1714070252) + r.Category + C.Get(-1715594592) + r.ReceivedByName,
                current, createdAt, CashMovementPurpose.Withdrawal, r.ReceivedByName,
                approver?.DisplayName, null, null, r.Note));
            // The movement id doubles as the withdrawal id, which is how settlement finds the open
            // withdrawal and links its follow-up movements.
            _cashWithdrawals.Add(new DemoCashWithdrawal(new OpenCashWithdrawalDto(movementId,
                session.Id, session.RegisterName, createdAt, current, r.ReceivedByName,
                r.Category, r.Amount), approver?.DisplayName));
            return MapDetail(session, Reconcile());
        });

    /// <inheritdoc />
    public Task<IReadOnlyList<OpenCashWithdrawalDto>> GetOpenCashWithdrawalsAsync(
        CancellationToken ct = default) =>
        Ok(() =>
        {
            return (IReadOnlyList<OpenCashWithdrawalDto>)[
                .. _cashWithdrawals.Where(w => w.Spent is null).Select(w => w.Open)];
        });

    /// <summary>Mahsup: harcamadan artan tutar kasaya tahsilat, aşan tutar ek çekim olarak
    /// açık çekişe bağlı kaydedilir.</summary>
    public Task SettleCashWithdrawalAsync(Guid movementId, CashWithdrawalSettleRequest r,
        string? approvalPin, CancellationToken ct = default) =>
        Ok(() =>
        {
            RequirePermission(Permission.OwnerCash, approvalPin);
            var w = _cashWithdrawals.FirstOrDefault(x => x.Open.Id == movementId && x.Spent is null)
                ?? throw Fail("OPEN_WITHDRAWAL_NOT_FOUND", C.Get(-1715594458),
                    HttpStatusCode.UnprocessableEntity);
            // Positive difference means part of the advance came back and is booked as a receipt;
            // negative means more was spent than taken and the excess is booked as an extra
            // withdrawal. Example: 500 taken, 420 spent gives a 80 receipt; 500 taken, 560 spent
            // gives a 60 withdrawal. Both movements point back to the open withdrawal by its id.
            var difference = w.Open.Amount - r.SpentAmount;
            if (difference != 0m)
            {
                var session = SessionFor(null);
                var current = CurrentUser().DisplayName;
                session.Movements.Add(difference > 0m
                    ? new CashMovementDto(Guid.NewGuid(), CashMovementType.In, difference,
                        C.Get(-1714070258) + w.Open.ReceivedByName,
                        current, DateTimeOffset.Now, CashMovementPurpose.WithdrawalReturn,
                        w.Open.ReceivedByName, null, w.Open.Id, null, null)
                    : new CashMovementDto(Guid.NewGuid(), CashMovementType.Out, -difference,
                        C.Get(-1714070252) + w.Open.Category + C.Get(-1715594592) + w.Open.ReceivedByName,
                        current, DateTimeOffset.Now, CashMovementPurpose.Withdrawal,
                        w.Open.ReceivedByName, null, w.Open.Id, null, null));
            }
            // Setting Spent is what marks the withdrawal as settled; the open list and the report
            // state both key off Spent being null.
            w.Spent = r.SpentAmount;
            w.Returned = difference > 0m ? difference : 0m;
            w.Extra = difference < 0m ? -difference : 0m;
        });

    /// <summary>Rapor: tarih, durum, kategori ve kullanıcıya göre süzülen çekiş satırları ve
    /// toplamları.</summary>
    public Task<CashWithdrawalReportDto> GetCashWithdrawalReportAsync(DateOnly from, DateOnly to, string? user,
        CashWithdrawalState? state, CancellationToken ct = default, string? category = null) =>
        Ok(() =>
        {
            var rows = _cashWithdrawals.Select(w => new CashWithdrawalReportRowDto(w.Open.Id,
                    DateOnly.FromDateTime(w.Open.CreatedAt.LocalDateTime), w.Open.CreatedAt,
                    w.Open.RegisterName, w.Open.EnteredByName,
                    w.Open.ReceivedByName, w.Open.Category, w.Open.Amount, w.Spent, w.Returned,
                    w.Extra, w.Spent is null ? CashWithdrawalState.Open : CashWithdrawalState.Closed, w.ApprovedBy,
                    null, null, null, null))
                .Where(x => x.BusinessDate >= from && x.BusinessDate <= to
                    && (state is null || x.State == state)
                    && (string.IsNullOrWhiteSpace(category) || x.Category == category)
                    && (string.IsNullOrWhiteSpace(user) || x.EnteredByName.Contains(user, StringComparison.CurrentCultureIgnoreCase)
                        || x.ReceivedByName.Contains(user, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
            var open = rows.Count(x => x.State == CashWithdrawalState.Open);
            // Given total counts the original amount plus any extra taken at settlement, so it
            // stays comparable with spent plus returned.
            var giv = rows.Sum(x => x.Withdrawn + x.Extra);
            var spent = rows.Sum(x => x.Spent ?? 0);
            var ret = rows.Sum(x => x.Returned);
            return new CashWithdrawalReportDto(_settings.CurrencyCode, from, to, open,
                giv, spent, ret, rows);
        });

    /// <inheritdoc />
    public Task<CashWithdrawalSettingsDto> GetCashWithdrawalSettingsAsync(CancellationToken ct = default) =>
        Ok(() => new CashWithdrawalSettingsDto(_withdrawalApprovalLimit));

    /// <inheritdoc />
    public Task<CashWithdrawalSettingsDto> SaveCashWithdrawalSettingsAsync(CashWithdrawalSettingsRequest r,
        CancellationToken ct = default) =>
        Ok(() =>
        {
            RequirePermission(Permission.ManageSettings);
            // Zero, negative or missing limits are stored as null, which means withdrawals never
            // need extra approval.
            _withdrawalApprovalLimit = r.ApprovalLimit is > 0 ? r.ApprovalLimit : null;
            return new CashWithdrawalSettingsDto(_withdrawalApprovalLimit);
        });
}
