/*
 * Takes cash or card top-ups for cloud loyalty members at the counter. CreateAsync first validates
 * the request against cached cloud settings. It then saves a row with the day's next receipt
 * number before calling the cloud, and afterwards marks that row completed, failed or uncertain; a
 * cash In movement is added only on success. Cloud calls carry a license-derived idempotency key,
 * so a retried attempt reaches the same cloud top-up. SettingsAsync reports availability,
 * ReconcileAsync compares local and cloud daily totals, and PrintAsync prints receipts without
 * letting printer errors fail the operation.
 */
using System.Security.Cryptography;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CounterTopUpMethod = Galvotec.Pos.Core.Loyalty.CounterTopUpMethod;
using CounterTopUpStatus = Galvotec.Pos.Core.Loyalty.CounterTopUpStatus;

using Galvotec.Pos.Server.Localization;

namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>Kasiyerin bulut loyalty üyesine kasada bakiye yüklemesi (counter top-up).</summary>
/// <remarks>
/// Idempotency anahtarı bulut çağrısından önce üretilir ve yerel <see cref="LoyaltyCounterTopUp"/>
/// satırında saklanır; aynı deneme tekrar gönderilirse bulut aynı top-up'ı döndürür.
/// Yerel satır bulut çağrısından önce açılır, bulut sonucu ona yansıtılır.
/// </remarks>
public sealed partial class LoyaltyCounterTopUpService
{
    // Bulut top-up ayarları 30 sn önbellekte tutulur.
    private static readonly TimeSpan SettingsTtl = TimeSpan.FromSeconds(30);

    private readonly PosDbContext _db;
    private readonly ILoyaltyClient _client;
    private readonly ServerLicense _license;
    private readonly IOptionsMonitor<LoyaltyOptions> _options;
    private readonly OpContextFactory _contexts;
    private readonly SettingsCache _settings;
    private readonly CashService _cash;
    private readonly BusinessClock _clock;
    private readonly IPrintGateway _printer;
    /// <summary>
    /// Holds the last cloud settings. GetCloudSettingsAsync reads it with SettingsTtl and refreshes
    /// it only after a successful fetch.
    /// </summary>
    private readonly LoyaltyCounterSettingsCache _cache;
    private readonly Microsoft.Extensions.Logging.ILogger<LoyaltyCounterTopUpService> _logger;

    public LoyaltyCounterTopUpService(
        PosDbContext db, ILoyaltyClient client, ServerLicense license,
        IOptionsMonitor<LoyaltyOptions> options, OpContextFactory contexts,
        SettingsCache settings, CashService cash, BusinessClock clock,
        IPrintGateway printer, LoyaltyCounterSettingsCache cache,
        Microsoft.Extensions.Logging.ILogger<LoyaltyCounterTopUpService> logger)
    {
        _db = db;
        _client = client;
        _license = license;
        _options = options;
        _contexts = contexts;
        _settings = settings;
        _cash = cash;
        _clock = clock;
        _printer = printer;
        _cache = cache;
        _logger = logger;
    }

    // ---------------------------------------------------------------- okuma -------

    /// <summary>Loyalty modülü açık, istemci yapılandırılmış ve lisans uygun olmalı.</summary>
    private void RequireEnabled()
    {
        // The options flag and client configuration are checked first, then the license through
        // RequireModule. CreateAsync, VoidAsync and ReconcileAsync call this; the read-only
        // methods do not.
        if (!_options.CurrentValue.Enabled || !_client.IsConfigured)
            throw new DomainException(ServerText.LoyTopUpDisabled);
        _license.RequireModule(LicenseModule.Loyalty);
    }

    /// <summary>Bu POS'un counter top-up yapıp yapamadığı (Ayarlar ekranı butonu bu bayrakla
    /// gösterilir); kullanılamıyorsa Enabled=false ve Reason dolu döner.</summary>
    public async Task<LoyaltyCounterTopUpSettingsDto> SettingsAsync(CancellationToken ct)
    {
        // Unlike RequireEnabled, every blocking reason is returned as a disabled DTO instead of
        // being thrown. License and local configuration are checked before the cloud, so no cloud
        // call is made when either already rules the feature out.
        var ctx = await _contexts.CreateAsync("top_up_settings", false, ct);
        ctx.Require(Permission.TakePayment);

        // Lisans yeterli değilse bulutu sormadan düşür.
        if (!_license.Has(LicenseModule.Loyalty))
            return Unavailable(ServerText.LoyTopUpLicenseRequired);
        if (!_options.CurrentValue.Enabled || !_client.IsConfigured)
            return Unavailable(LoyaltyApiCodes.TopUpDisabled);

        var (cached, failure) = await GetCloudSettingsAsync(ct);
        // An Unauthorized or TopUpDisabled answer that is not a network error means the cloud
        // refuses this POS, and it is reported as TopUpDisabled. Network errors and every other
        // code are reported as unreachable.
        if (cached is null)
            return Unavailable(failure is { IsNetworkError: false } &&
                               (failure.ErrorCode == LoyaltyApiCodes.Unauthorized ||
                                failure.ErrorCode == LoyaltyApiCodes.TopUpDisabled)
                ? LoyaltyApiCodes.TopUpDisabled
                : ServerText.LoyTopUpUnreachable);

        if (!cached.Enabled)
            return Unavailable(ServerText.LoyTopUpCloudDisabledReason);

        // On success the cloud limits, card flag and void window are passed through unchanged.
        return new LoyaltyCounterTopUpSettingsDto(
            true, null, cached.MinAmount, cached.MaxAmount, cached.ManagerThreshold,
            cached.AllowCard, cached.VoidWindowMinutes);
    }

    private async Task<(CloudCounterTopUpSettings? Cloud, LoyaltyCallResult<CloudCounterTopUpSettings>? Failure)>
        GetCloudSettingsAsync(CancellationToken ct)
    {
        // Exactly one of settings or failure is returned. A cache entry younger than 30 seconds
        // skips the cloud entirely. Failures are never cached, so each call after a failure asks
        // the cloud again.
        if (_cache.Get(SettingsTtl) is { } cached)
            return (cached, null);

        var result = await _client.GetCounterTopUpSettingsAsync(ct);
        if (!result.Success)
            return (null, result);

        _cache.Set(result.Value!);
        return (result.Value, null);
    }

    // ---------------------------------------------------------------- oluşturma ---

    public async Task<LoyaltyCounterTopUpDto> CreateAsync(
        LoyaltyCounterTopUpRequest request, CancellationToken ct)
    {
        RequireEnabled();
        // TakePayment is always required here. RefundPayment is demanded further down only when
        // manager approval applies.
        var ctx = await _contexts.CreateAsync("top_up_completed", false, ct);
        ctx.Require(Permission.TakePayment); // eşik üstünde yönetici onayı ayrıca istenir

        // Rounding happens before every check, so an amount that rounds to zero is refused as not
        // positive.
        var amount = MoneyMath.Round(request.Amount);
        if (amount <= 0)
            throw new DomainException(ServerText.LoyTopUpAmountNotPositive);
        // The contract enum is validated and then cast to the core enum by numeric value.
        if (!Enum.IsDefined(request.Method))
            throw new DomainException(ServerText.LoyInvalidMethod);
        var method = (CounterTopUpMethod)request.Method;
        var paymentRef = string.IsNullOrWhiteSpace(request.PaymentRef) ? null : request.PaymentRef.Trim();
        // Card payments need a non-blank payment reference. A blank reference is stored as null.
        if (method == CounterTopUpMethod.Card && paymentRef is null)
            throw new DomainException(ServerText.LoyInvalidMethod);

        // İstemci her talep için AttemptId üretir; aynı deneme aynı anahtarı taşır.
        // AttemptId yoksa (eski istemci) anahtar taze üretilir.
        var attemptId = request.AttemptId ?? Guid.NewGuid();
        // Retries that carry the same AttemptId produce the same key, so they find the same local
        // row below and the cloud sees the same key.
        var key = IdempotencyKey("topup", attemptId);

        // Aynı anahtarla sonuçlanmış satır varsa onu döndür.
        var existing = await _db.LoyaltyCounterTopUps.FirstOrDefaultAsync(x => x.IdempotencyKey == key, ct);
        // A Completed or Voided row is returned as it is, with no cloud call. A row with this key
        // in any other state is reused and sent to the cloud again.
        if (existing is { Status: CounterTopUpStatus.Completed or CounterTopUpStatus.Voided })
            return ToDto(existing);

        // When no failure result is present, the error is treated as a network error.
        var (cloud, failure) = await GetCloudSettingsAsync(ct);
        if (cloud is null)
            throw MapTopUpError(failure?.ErrorCode, failure?.Detail,
                failure?.IsNetworkError ?? true);
        if (!cloud.Enabled)
            throw new DomainException(ServerText.LoyTopUpCloudDisabled);
        if (method == CounterTopUpMethod.Card && !cloud.AllowCard)
            throw new DomainException(ServerText.LoyTopUpNotEligible, [ServerText.LoyTopUpCardDisabled]);
        // Both limits are inclusive. With Min 10 and Max 500, the amounts 10 and 500 pass, while
        // 9.99 and 500.01 are refused.
        if (amount < cloud.MinAmount || amount > cloud.MaxAmount)
            throw new DomainException(ServerText.LoyTopUpNotEligible, [$"{MoneyMath.Format(cloud.MinAmount)}-{MoneyMath.Format(cloud.MaxAmount)}"]);

        string? approvedByName = null;
        var managerPin = string.IsNullOrWhiteSpace(request.ManagerPin) ? null : request.ManagerPin.Trim();
        // Approval is needed only above the threshold, or whenever a PIN is supplied. With a
        // threshold of 200, an amount of 200 needs no approval, while 200.01 needs RefundPayment
        // and a PIN. approvedByName stays null if the context has no approver.
        if (amount > cloud.ManagerThreshold || managerPin is not null)
        {
            ctx.Require(Permission.RefundPayment);
            if (managerPin is null)
                throw new DomainException(ServerText.LoyTopUpManagerRequired);
            approvedByName = ctx.Approver?.UserName;
        }

        // Nakit yüklemede açık kasa oturumu gerekir; hareket bulut onayından sonra yazılır.
        CashRegisterSession? openCashSession = null;
        // A cash top-up needs a drawer session for this device, which may be auto-opened. It is
        // loaded with Movements and tracked, but the In movement is added only after cloud
        // success, so a refused top-up leaves the drawer untouched.
        if (method == CounterTopUpMethod.Cash)
        {
            var open = await _cash.FindOrAutoOpenForPaymentAsync(ctx, ct);
            if (open is null)
                throw new DomainException(ServerText.CashNeedsShift);

            openCashSession = await _db.CashRegisterSessions
                .Include(s => s.Movements)
                .FirstAsync(s => s.Id == open.Id, ct);
        }

        // A new row is saved before the cloud call, so after a timeout or crash a retry with the
        // same AttemptId finds this row and its key. The business date is fixed when the row is
        // first created.
        if (existing is null)
        {
            var business = await _clock.GetBusinessDateAsync(_db, ct);
            existing = await CreateRowAsync(business, amount, method, paymentRef, key, ctx, ct);
        }
        var row = existing;

        // A reused row sends its own stored Amount and ReceiptNo to the cloud.
        var cloudResult = await _client.CounterTopUpAsync(
            request.QrToken, row.Amount, method.ToString(), row.ReceiptNo,
            $"tu{ctx.UserId:N}", ctx.UserName, paymentRef, approvedByName, managerPin, key, ct);
        if (!cloudResult.Success)
        {
            // A network error leaves the cloud outcome unknown. The row is marked uncertain and
            // saved with an event, and retrying the same AttemptId resends the same key for this
            // row.
            if (cloudResult.IsNetworkError)
            {
                // Sonuç bilinmiyor: satır belirsiz işaretlenir, aynı anahtarla yeniden denenebilir.
                row.MarkUncertain(LoyaltyApiCodes.NetworkError, ctx.Now);
                _db.AddSecurityEvent("top_up_uncertain", ServerText.LoyTopUpEntity,
                    row.Id.ToString(), new
                    {
                        row.ReceiptNo,
                        row.Amount,
                        method = method.ToString(),
                    });
                await _db.SaveChangesAsync(ct);
                throw new DomainException(ServerText.LoyTopUpNetworkError);
            }

            // For any other failure, the row fails with the cloud's code, or with ConnectionError
            // when there is none. Because only Completed and Voided rows short-circuit, a retry
            // with the same attempt reuses this row.
            row.Fail(cloudResult.ErrorCode ?? LoyaltyApiCodes.ConnectionError, ctx.Now);
            _db.AddSecurityEvent("top_up_failed", ServerText.LoyTopUpEntity,
                row.Id.ToString(), new
                {
                    row.ReceiptNo,
                    row.Amount,
                    method = method.ToString(),
                    code = cloudResult.ErrorCode,
                });
            await _db.SaveChangesAsync(ct);
            throw MapTopUpError(cloudResult.ErrorCode, cloudResult.Detail, false,
                cloudResult.Available);
        }

        var h = cloudResult.Value!;
        Guid? cashMovementId = null;
        // The In movement carries the receipt number in its note and is linked to the row id.
        if (method == CounterTopUpMethod.Cash && openCashSession is not null)
        {
            var cashMovement = openCashSession.AddLoyaltyTopUpMovement(
                CashMovementType.In, row.Amount, $"{LoyaltyApiCodes.ReceiptNoPrefix}{row.ReceiptNo}",
                row.Id, ctx);
            cashMovementId = cashMovement.Id;
        }

        // The cloud top-up id stored here is what VoidAsync later requires. The row, the movement
        // and the event are persisted together by the single save below.
        row.Complete(h.Id, h.MemberDisplayName, h.BonusGranted, h.PointsEarned, h.TotalBalance,
            approvedByName,
            openCashSession?.Id, cashMovementId, ctx.Now);
        _db.AddSecurityEvent("top_up_completed", ServerText.LoyTopUpEntity, row.Id.ToString(), new
        {
            row.ReceiptNo,
            row.Amount,
            method = method.ToString(),
            row.PaymentRef,
            row.MemberDisplayName,
            approvedByName,
            cloudTopUpId = h.Id,
        });
        await _db.SaveChangesAsync(ct);
        // A printer error is logged inside PrintAsync and does not undo the completed top-up.
        await PrintAsync(row, isCopy: false, ct);

        return ToDto(row);
    }

    /// <summary>
    /// Yeni top-up satırı: günün sıradaki fiş numarasıyla kaydedilir, böylece tekrar deneme aynı
    /// anahtarla aynı satırı bulur.
    /// </summary>
    private async Task<LoyaltyCounterTopUp> CreateRowAsync(DateOnly day, decimal amount, CounterTopUpMethod method,
        string? paymentRef, string key, OpContext ctx, CancellationToken ct)
    {
        // The row is saved immediately, apart from later changes, so it exists in the database
        // before the cloud is called.
        var row = new LoyaltyCounterTopUp(day, await NextReceiptNoAsync(day, ct), amount, method, paymentRef, key,
            ctx.UserId, ctx.UserName, ctx.DeviceId, ctx.Now);
        _db.LoyaltyCounterTopUps.Add(row);
        await _db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>Bir sonraki top-up fiş numarası: günün en yüksek numarası + 1.</summary>
    private async Task<string> NextReceiptNoAsync(DateOnly day, CancellationToken ct)
    {
        // Receipt numbers have the form TU-yyyyMMdd-NNNNNN. Because the suffix is zero-padded to a
        // fixed width, ordering as strings finds the highest number. For example, a last number of
        // ...000041 yields ...000042.
        var prefix = $"TU-{day:yyyyMMdd}-";
        var last = await _db.LoyaltyCounterTopUps.AsNoTracking()
            .Where(x => x.BusinessDate == day)
            .OrderByDescending(x => x.ReceiptNo)
            .Select(x => x.ReceiptNo)
            .FirstOrDefaultAsync(ct);
        // When the day has no rows, or the suffix after the prefix does not parse as an int,
        // numbering starts again at 000001.
        var n = last is not null && int.TryParse(last[prefix.Length..], out var v)
            ? v : 0;
        return prefix + (n + 1).ToString("000000");
    }

    // ---------------------------------------------------------------- mutabakat ---

    /// <summary>Günün yerel top-up özetini bulut özetiyle karşılaştırır.</summary>
    public async Task<LoyaltyCounterTopUpReconciliationDto> ReconcileAsync(DateOnly? date, CancellationToken ct)
    {
        // Reconciliation requires the ViewReports permission on top of an enabled module.
        RequireEnabled();
        var ctx = await _contexts.CreateAsync("top_up_reconcile", false, ct);
        ctx.Require(Permission.ViewReports);

        var day = date ?? await _clock.GetBusinessDateAsync(_db, ct);
        var rows = await _db.LoyaltyCounterTopUps.AsNoTracking()
            .Where(x => x.BusinessDate == day)
            .ToListAsync(ct);
        // The local summary is built by CounterTopUpSummary.From over all of the day's rows,
        // whatever their status.
        var local = CounterTopUpSummary.From(rows);
        var localDto = ToDto(local);

        var result = await _client.GetCounterTopUpSummaryAsync(day, ct);
        if (!result.Success)
        {
            // Even when the cloud fails, the local totals are still returned, with the cloud
            // summary and the match result left null. The reason is the pending text for a network
            // error, otherwise the cloud's detail or code.
            return new LoyaltyCounterTopUpReconciliationDto(
                day, localDto, null, null,
                result.IsNetworkError ? ServerText.LoyHostedFlowPending : result.Detail ?? result.ErrorCode);
        }

        var c = result.Value!;
        // The cloud side gets 0 unresolved, because only local rows can be unresolved.
        var cloudDto = new CounterTopUpSummaryDto(
            c.Count, c.Cash, c.Card, c.VoidCount, c.VoidedCash, c.VoidedCard,
            c.NetCash, c.NetCard, 0);
        // Only net cash, net card, count and void count are compared. Gross and voided amounts are
        // not.
        var matches = localDto.NetCash == cloudDto.NetCash && localDto.NetCard == cloudDto.NetCard &&
                      localDto.Count == cloudDto.Count && localDto.VoidCount == cloudDto.VoidCount;
        // A mismatch while local unresolved rows exist gets its own reason pointing at them.
        var mismatchReason = matches ? null
            : localDto.UnresolvedCount > 0 ? ServerText.LoyTopUpMismatchUnresolved
            : ServerText.LoyTopUpMismatch;
        return new LoyaltyCounterTopUpReconciliationDto(day, localDto, cloudDto, matches, mismatchReason);
    }

    /// <summary>
    /// Reprints, new top-ups and voids all print through this method. The isCopy flag only marks
    /// the receipt.
    /// </summary>
    private async Task PrintAsync(LoyaltyCounterTopUp tx, bool isCopy, CancellationToken ct)
    {
        // BEST-EFFORT: top-up kesinleşmiştir; yazıcı hatası top-up'ı geri almaz.
        try
        {
            var s = await _settings.GetAsync(_db, ct);
            // For a Voided row, the receipt uses the void time (or UpdatedAt when that is
            // missing), the voiding user and the void approver.
            var isVoid = tx.Status == CounterTopUpStatus.Voided;
            await _printer.PrintLoyaltyTopUpReceiptAsync(new LoyaltyTopUpReceiptModel
            {
                BusinessName = s.RestaurantName,
                BusinessLines = string.IsNullOrWhiteSpace(s.ReceiptHeader)
                    ? []
                    : s.ReceiptHeader.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                ReceiptNo = tx.ReceiptNo,
                PrintedAt = DateTimeOffset.Now,
                OperationAt = isVoid ? tx.VoidedAt ?? tx.UpdatedAt : tx.CreatedAt,
                CashierName = isVoid ? tx.VoidedByName : tx.RequestedByName,
                MemberDisplayName = tx.MemberDisplayName,
                MethodLabel = tx.Method == CounterTopUpMethod.Cash
                    ? ServerText.LoyTopUpMethodCash
                    : ServerText.LoyTopUpMethodCard,
                PaymentRef = tx.PaymentRef,
                Amount = tx.Amount,
                BonusGranted = tx.BonusGranted,
                PointsEarned = tx.PointsEarned,
                BalanceAfter = tx.BalanceAfter,
                ApprovedBy = isVoid ? tx.VoidApprovedByName : tx.ApprovedByName,
                IsVoid = isVoid,
                VoidReason = tx.VoidReason,
                IsCopy = isCopy,
                FooterLines = string.IsNullOrWhiteSpace(s.ReceiptFooter)
                    ? []
                    : s.ReceiptFooter.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            }, ct);
            // The print count is raised only after the printer call returns, and it is saved
            // separately from the operation itself.
            tx.RegisterPrint(DateTimeOffset.UtcNow);
            await _db.SaveChangesAsync(ct);
        }
        // Baskı hatası yalnızca loglanır; fiş yeniden basılabilir.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and propagates. Every other exception is only logged,
            // together with the receipt number.
            _logger.LogWarning(ex, ServerText.LoyTopUpPrintFailed, tx.ReceiptNo);
        }
    }

    // ---------------------------------------------------------------- yardımcılar --

    /// <summary>Lisanstan türetilen, deneme başına sabit idempotency anahtarı.</summary>
    private string IdempotencyKey(string scope, Guid id)
    {
        // The key is derived from the license for this scope and the id in N format. The first 24
        // bytes are Base64Url-encoded to 32 characters, and with the "tu_" prefix the key is 35
        // characters long. The derived bytes are zeroed in finally even if encoding throws.
        var bytes = _license.DeriveKey(LicenseModule.Loyalty, $"loyalty:{scope}:{id:N}");
        try
        {
            return "tu_" + Base64Url.Encode(bytes.AsSpan(0, 24));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The network flag overrides any code. Known codes map to the manager-required, limit,
    /// disabled, not-voidable or not-eligible messages, with the detail or the code as the
    /// argument. A null code, or any other code, falls through to LoyaltyService.MapError.
    /// </summary>
    public static DomainException MapTopUpError(
        string? code, string? detail, bool network, decimal? available = null, bool isVoid = false)
    {
        if (network)
            return new DomainException(ServerText.LoyTopUpNetworkError);

        if (code == LoyaltyApiCodes.ManagerApprovalRequired)
            return new DomainException(ServerText.LoyTopUpManagerRequired);
        if (code == LoyaltyApiCodes.TopUpLimitExceeded ||
            code == LoyaltyApiCodes.TopUpNotAllowedNow ||
            code == LoyaltyApiCodes.MemberLimitExceeded)
            return new DomainException(ServerText.LoyTopUpLimitExceeded, [detail ?? code]);
        if (code == LoyaltyApiCodes.CounterTopUpDisabled)
            return new DomainException(ServerText.LoyTopUpCloudDisabled);
        if (code == LoyaltyApiCodes.VoidWindowExpired ||
            code == LoyaltyApiCodes.TopUpAlreadyVoided ||
            code == LoyaltyApiCodes.BusinessDayMismatch ||
            code == LoyaltyApiCodes.TopUpNotVoidable ||
            code == LoyaltyApiCodes.TopUpStateConflict)
            return new DomainException(ServerText.LoyTopUpNotVoidable, [detail ?? code]);
        if (code == LoyaltyApiCodes.AmountBelowMinimum ||
            code == LoyaltyApiCodes.AmountAboveMaximum ||
            code == LoyaltyApiCodes.CardPaymentNotAllowed ||
            code == LoyaltyApiCodes.MemberNotEligible ||
            code == LoyaltyApiCodes.ProgramNotEligible ||
            code == LoyaltyApiCodes.TopUpDailyLimitReached ||
            code == LoyaltyApiCodes.TopUpMonthlyLimitReached ||
            code == LoyaltyApiCodes.InvalidQrToken ||
            code == LoyaltyApiCodes.QrTokenExpired ||
            code == LoyaltyApiCodes.MemberBlocked)
            return new DomainException(ServerText.LoyTopUpNotEligible, [detail ?? code]);

        return LoyaltyService.MapError(code, detail, available, false, isVoid, null);
    }

    /// <summary>
    /// UnresolvedCount is passed through here, unlike the cloud summary built in ReconcileAsync,
    /// which sets it to 0.
    /// </summary>
    public static CounterTopUpSummaryDto ToDto(CounterTopUpSummary s)
    {
        return new CounterTopUpSummaryDto(
            s.Count, s.Cash, s.Card, s.VoidCount, s.VoidedCash, s.VoidedCard,
            s.NetCash, s.NetCard, s.UnresolvedCount);
    }

    /// <summary>
    /// Status and method are cast by numeric value between the core and contract enums. The last
    /// argument tells whether a cash movement is linked to the row.
    /// </summary>
    public static LoyaltyCounterTopUpDto ToDto(LoyaltyCounterTopUp t)
    {
        return new LoyaltyCounterTopUpDto(
            t.Id, t.ReceiptNo, t.BusinessDate, t.Amount, (Galvotec.Pos.Contracts.Loyalty.CounterTopUpMethod)t.Method, t.PaymentRef,
            (Galvotec.Pos.Contracts.Loyalty.CounterTopUpStatus)t.Status, t.ErrorCode,
            t.MemberDisplayName, t.BonusGranted, t.PointsEarned, t.BalanceAfter,
            t.RequestedByName, t.ApprovedByName, t.CreatedAt, t.VoidedAt, t.VoidReason,
            t.VoidedByName, t.VoidApprovedByName, t.PrintCount, t.CashMovementId.HasValue);
    }

    internal static LoyaltyCounterTopUpSettingsDto Unavailable(string reason)
    {
        // An unavailable result carries zero limits, no card permission and a zero void window.
        return new LoyaltyCounterTopUpSettingsDto(false, reason, 0m, 0m, 0m, false, 0);
    }
}
