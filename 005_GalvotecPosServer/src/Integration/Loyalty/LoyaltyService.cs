/*
 * Connects orders to a cloud loyalty service for member lookup, charging from a member's balance,
 * earning points, voiding, reward redemption and listing. A charge or earn first saves a local
 * LoyaltyTransaction under an idempotency key derived from the license, the order and the attempt.
 * Only then is the client called, and the cloud result is applied to that record. A Paid charge
 * also adds an app-balance payment and hands the order to OrderService. Pending charges are
 * completed later through RefreshPendingAsync, which acts for the original requester. Each saved
 * state change is followed by a published transaction event, and cloud failures become domain
 * errors through MapError.
 */
using System.Security.Cryptography;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>Sadakat entegrasyonu — sunucu tarafı.
/// <para>Tahsilat: yerel işlem kaydı → cloud tahsilatı → sonuç yerelde işlenir; aynı AttemptId ile tekrar
/// aynı idempotency anahtarını kullanır. Paid ise siparişe ödeme eklenir, Pending ise onay beklenir.</para></summary>
public sealed class LoyaltyService
{
    private readonly PosDbContext _db;
    private readonly ILoyaltyClient _client;
    private readonly ServerLicense _license;
    /// <summary>
    /// Read through CurrentValue on every call, so a changed Enabled flag takes effect on the next
    /// request.
    /// </summary>
    private readonly IOptionsMonitor<LoyaltyOptions> _options;
    private readonly OpContextFactory _contexts;
    private readonly SettingsCache _settings;
    private readonly CashService _cash;
    /// <summary>
    /// Supplies the time only on the background refresh path; request paths use ctx.Now from the
    /// operation context.
    /// </summary>
    private readonly BusinessClock _clock;
    private readonly PosEventPublisher _events;
    private readonly AuditContext _audit;
    /// <summary>
    /// Resolves FiscalJobRunner and OrderService at the moment of use, in ChargeAsync,
    /// RefreshPendingAsync and Orders().
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<LoyaltyService> _logger;

    public LoyaltyService(
        PosDbContext db, ILoyaltyClient client, ServerLicense license, IOptionsMonitor<LoyaltyOptions> options,
        OpContextFactory contexts, SettingsCache settings, CashService cash, BusinessClock clock,
        PosEventPublisher events, AuditContext audit, IServiceProvider services, ILogger<LoyaltyService> logger)
    {
        _db = db;
        _client = client;
        _license = license;
        _options = options;
        _contexts = contexts;
        _settings = settings;
        _cash = cash;
        _clock = clock;
        _events = events;
        _audit = audit;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Gate run first by LookupAsync, ChargeAsync, EarnAsync, VoidAsync and RedeemRewardAsync. A
    /// disabled option or an unconfigured client throws LoyaltyDisabled before the license module
    /// is asked for.
    /// </summary>
    private void Ensure()
    {
        // Modül bayrağı önce, sonra lisans.
        if (!_options.CurrentValue.Enabled || !_client.IsConfigured)
        {
            throw new DomainException("LoyaltyDisabled");
        }

        _license.RequireModule(LicenseModule.Loyalty);
    }

    /// <summary>Ayar paneli için sadakat entegrasyonunun durumu.</summary>
    public async Task<LoyaltyStatusDto> StatusAsync(CancellationToken ct)
    {
        // Returns a status even when the module is disabled or unlicensed, because it calls
        // neither Ensure nor a permission check.
        var settings = _options.CurrentValue;
        var licensed = _license.Has(LicenseModule.Loyalty);
        var configured = _client.IsConfigured;
        // Ayar paneli durum göstergesi — son temas 60 sn içindeyse onu kullanır, değilse ping atar.
        bool linked = settings.Enabled && configured && (
            _client.LastContactAt is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(60)
            || await _client.PingAsync(ct));
        return new LoyaltyStatusDto(
            settings.Enabled, licensed, configured, linked, _client.LastContactAt, DateTimeOffset.UtcNow);
    }

    public async Task<LoyaltyMemberDto> LookupAsync(string qrToken, CancellationToken ct)
    {
        Ensure();
        (await _contexts.CreateAsync("Sadakat.Sorgula", false, ct))
            .Require(Permission.TakePayment);

        // The QR token is passed to the cloud as given. A failed lookup is never treated as a
        // network-only case differently from other errors here, since MapError receives the
        // result's own IsNetworkError flag.
        var result = await _client.GetMemberAsync(qrToken, ct);
        if (!result.Success)
        {
            throw MapError(result.ErrorCode, result.Detail, result.Available, result.IsNetworkError, otherLocations: result.OtherLocations);
        }

        var m = result.Value;
        return new LoyaltyMemberDto(
            m.DisplayName,
            m.MaskedPhone,
            m.Total,
            m.Points,
            m.ApprovalThreshold,
            [.. m.Stamps.Select(s => new LoyaltyStampDto(s.CampaignName, s.Stamps, s.Required))],
            m.AvailableRewards,
            m.TokenExpiresAt);
    }

    /// <summary>Sadakat tahsilatı: yerel işlem kaydı → cloud tahsilatı → Paid ise ödeme eklenir, Pending ise
    /// onay beklenir. İkinci değer, istemcinin beklemesi gereken bir durum (onay ya da mali iş) olup olmadığıdır.</summary>
    public async Task<(LoyaltyChargeResponse Response, bool HasPending)> ChargeAsync(
        Guid orderId, LoyaltyChargeRequest request, CancellationToken ct)
    {
        Ensure();
        var ctx = await _contexts.CreateAsync("Sadakat.Tahsilat", false, ct);
        ctx.Require(Permission.TakePayment);
        var settings = await _settings.GetAsync(_db, ct);
        var order = await LoadOrderAsync(orderId, ct);
        // Without a client-supplied AttemptId a fresh Guid is used, so only callers that resend
        // the same AttemptId can land on an earlier record.
        var attemptId = request.AttemptId ?? Guid.NewGuid();
        var key = DeriveKey("charge", order.Id, attemptId);

        // Found by key, so a retry of the same attempt reaches the same row regardless of which
        // device sends it.
        var existing = await _db.LoyaltyTransactions.FirstOrDefaultAsync(t => t.IdempotencyKey == key, ct);
        // A finished attempt is answered from the stored record, before any of the editability,
        // fiscal or cash checks below. Only a pending record continues to the cloud again.
        if (existing is not null && !existing.IsPending)
        {
            // Bu deneme zaten sonuçlandı — yeniden tahsil edilmez; mali iş sürüyorsa istemci bekler.
            var job = _services.GetRequiredService<FiscalJobRunner>().Running(order.Id);
            if (job is not null)
            {
                return (new LoyaltyChargeResponse(ToDto(existing), Mapping.ToDto(order), job.ToDto(ctx.Now, null)), true);
            }

            return (new LoyaltyChargeResponse(ToDto(existing), Mapping.ToDto(order), null), false);
        }

        if (!order.IsEditable)
        {
            throw new DomainException("OrderLocked");
        }

        if (order.FiscalRecoveryRequired)
        {
            throw new DomainException("PaymentRecoveryModeActive", order.FiscalRecoveryNote ?? "-");
        }

        if (_services.GetRequiredService<FiscalJobRunner>().IsRunning(order.Id))
        {
            throw new DomainException("FiscalJobRunning");
        }

        // With RequireOpenCashSessionForPayment the session may be opened automatically. Otherwise
        // the device's open session is looked up and may be null, leaving the payment without a
        // session id.
        var session = settings.RequireOpenCashSessionForPayment
            ? await _cash.FindOrAutoOpenForPaymentAsync(ctx, ct)
            : await _cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct);
        if (session is null && settings.RequireOpenCashSessionForPayment)
        {
            throw new DomainException("CashSessionRequired");
        }

        // Siparişe aktarılmış rezervasyon depozitosu henüz mahsup edilmemişse sadakat tahsilatı alınmaz.
        var hasDeposit = order.Balance > 0
            && await _db.ReservationPreOrders.AsNoTracking().AnyAsync(
                r => r.TransferredOrderId == order.Id
                    && r.DepositAmount - r.DepositAppliedAmount - (r.DepositRefundedAmount ?? 0m) > 0, ct);
        if (hasDeposit)
        {
            throw new DomainException("ReservationDepositMustFinalize");
        }

        // Omitting Amount charges the whole balance. With a balance of 150.00, a null amount
        // charges 150.00, 0 throws PaymentMustBeGreaterThanZero, and 200 throws
        // LoyaltyAmountExceedsBalance with the balance formatted in the order currency.
        var amount = MoneyMath.Round(request.Amount ?? order.Balance);
        if (amount <= 0)
        {
            throw new DomainException("PaymentMustBeGreaterThanZero");
        }

        if (amount > order.Balance)
        {
            throw new DomainException("LoyaltyAmountExceedsBalance", MoneyMath.Format(order.Balance, order.Currency));
        }

        // A pending record from the same attempt is reused, and the cloud is sent its stored
        // tx.Amount, not the amount just computed.
        var tx = existing;
        if (tx is null)
        {
            tx = new LoyaltyTransaction(order.Id, LoyaltyTransactionKind.Charge, amount, key,
                ctx.UserId, ctx.Now, deviceId: ctx.DeviceId);
            _db.LoyaltyTransactions.Add(tx);
            // Saved before the cloud call, so the key is on record even if the call never returns.
            await _db.SaveChangesAsync(ct);
        }

        // The invoice id is the business date as eight digits, a dash, then the order number.
        var invoiceId = $"{order.BusinessDate:yyyyMMdd}-{order.OrderNo}";
        var result = await _client.ChargeAsync(request.QrToken, tx.Amount, invoiceId, tx.IdempotencyKey, ct);
        if (!result.Success)
        {
            if (result.IsNetworkError)
            {
                // Sonuç bilinmiyor: kayıt açık kalır, aynı AttemptId ile yeniden denenebilir.
                tx.ApplyCloudResult(tx.CloudTransactionId ?? Guid.Empty, LoyaltyTransactionStatus.Unknown, null, 0m, 0, null,
                    "CloudUnreachable", ctx.Now);
                await _db.SaveChangesAsync(ct);
                throw new DomainException("LoyaltyOffline");
            }

            // A definite rejection from the client marks the record failed and publishes it before
            // the mapped error is thrown.
            tx.Fail(result.ErrorCode ?? "LoyaltyRejected", ctx.Now);
            await _db.SaveChangesAsync(ct);
            await PublishAsync(tx);
            throw MapError(result.ErrorCode, result.Detail, result.Available, false, otherLocations: result.OtherLocations);
        }

        var status = ParseStatus(result.Value.Status);
        tx.ApplyCloudResult(result.Value.Id, status, result.Value.MemberDisplayName,
            result.Value.TotalPointsEarned, result.Value.TotalStarsEarned,
            result.Value.ApprovalExpiresAt is { } expires ? new DateTimeOffset(DateTime.SpecifyKind(expires, DateTimeKind.Utc)) : null,
            result.Value.RejectReason, ctx.Now);

        if (status == LoyaltyTransactionStatus.Pending)
        {
            // Onay bekleniyor: ödeme eklenmez; sonuç sonradan yenileme ile işlenir.
            await _db.SaveChangesAsync(ct);
            await PublishAsync(tx);
            _logger.LogInformation("Sadakat tahsilatı onay bekliyor: #{Order}, tutar {Amount}", order.OrderNo, tx.Amount);
            return (new LoyaltyChargeResponse(ToDto(tx), Mapping.ToDto(order), null), true);
        }

        if (status == LoyaltyTransactionStatus.Paid)
        {
            // ExternalTransactionId is the first 12 hex digits of the cloud id in "N" form (32 hex
            // digits, no dashes), and Reference holds the full id.
            var payment = order.AddPayment(new PaymentDraft(PaymentType.AppBalance, tx.Amount, ExternalTransactionId: result.Value.Id.ToString("N")[..12], Reference: result.Value.Id.ToString()), null, session?.Id, ctx);
            tx.LinkPayment(payment.Id, ctx.Now);
            // Payment, link and transaction state are saved together before the order mutation
            // runs.
            await _db.SaveChangesAsync(ct);
            await PublishAsync(tx);
            // The mutation may close the order when CloseWhenPaid is set and may start a fiscal
            // job. A returned job makes HasPending true, so the client waits for it.
            var (updatedOrder, _, fiscalJob) = await Orders().MutateAsync(order, ctx, request.CloseWhenPaid, true, ct);
            return (new LoyaltyChargeResponse(ToDto(tx) with { RewardsUnlocked = result.Value.RewardsUnlocked },
                Mapping.ToDto(updatedOrder), fiscalJob), fiscalJob is not null);
        }

        // Rejected
        await _db.SaveChangesAsync(ct);
        await PublishAsync(tx);
        throw new DomainException("LoyaltyChargeRejected", result.Value.RejectReason ?? ToCloudStatus(status));
    }

    /// <summary>Pending işlemin durumunu cloud'dan çeker.</summary>
    public async Task<LoyaltyTransactionDto> RefreshPendingAsync(Guid transactionId, CancellationToken ct)
    {
        // Looked up by id alone, with no order check, Ensure call or permission check.
        var tx = await _db.LoyaltyTransactions.FirstOrDefaultAsync(t => t.Id == transactionId, ct)
            ?? throw new NotFoundException("LoyaltyTransaction", transactionId);
        // Records that are no longer pending, or that never received a cloud id, are returned as
        // stored without contacting the cloud.
        if (tx.Status != LoyaltyTransactionStatus.Pending || tx.CloudTransactionId is not { } cloudId)
        {
            return ToDto(tx);
        }

        var result = await _client.GetChargeAsync(cloudId, ct);
        if (!result.Success)
        {
            // Network failures stay quiet and other failures are logged. In both cases the record
            // is left unchanged for a later refresh.
            if (!result.IsNetworkError)
            {
                _logger.LogWarning("İşlem sorgulama başarısız — {CloudId}: {Code}", cloudId, result.ErrorCode);
            }

            return ToDto(tx);
        }

        var status = ParseStatus(result.Value.Status);
        if (status == LoyaltyTransactionStatus.Pending)
        {
            // Onay süresi 30 sn toleransla dolmuşsa yerelde TimedOut'a çekilir.
            if (tx.ApprovalExpiresAt is { } localExpiry
                && localExpiry.AddSeconds(30) < DateTimeOffset.UtcNow)
            {
                tx.ApplyCloudResult(cloudId, LoyaltyTransactionStatus.TimedOut, tx.MemberDisplayName, 0, 0,
                    tx.ApprovalExpiresAt, "ApprovalTimedOut", _clock.Now);
                await _db.SaveChangesAsync(ct);
                await PublishAsync(tx);
            }

            return ToDto(tx);
        }

        // A requester who can no longer be found is recorded under the name "—".
        var actor = await _db.Users.AsNoTracking()
            .Where(u => u.Id == tx.RequestedByUserId)
            .Select(u => u.Name)
            .FirstOrDefaultAsync(ct) ?? "—";
        // Background completion is still a write attributable to the original initiator.
        IntegrationContext.Stamp(_audit, tx.RequestedByUserId, actor, "Ödeme.Kaydet");
        var ctx = IntegrationContext.Create(tx.RequestedByUserId, actor, _clock.Now);

        // The stored approval expiry is passed through, since the refresh result is not read for
        // an expiry.
        tx.ApplyCloudResult(cloudId, status, result.Value.MemberDisplayName, result.Value.TotalPointsEarned,
            result.Value.TotalStarsEarned, tx.ApprovalExpiresAt, result.Value.RejectReason, ctx.Now);

        Order? order = null;
        if (status == LoyaltyTransactionStatus.Paid)
        {
            order = await LoadOrderAsync(tx.OrderId, ct);
            // Kapanmış siparişe ya da kalan bakiyeyi aşan tutarla ödeme eklenmez; işlem yalnız not düşülerek kalır.
            if (!order.IsEditable || order.Balance < tx.Amount)
            {
                tx.ApplyCloudResult(cloudId, LoyaltyTransactionStatus.Paid, tx.MemberDisplayName, tx.PointsEarned, tx.StampsEarned, null,
                    "SipariþAlnabiliþYok", ctx.Now);
                order = null;
            }
            else
            {
                // A null device means any open session may take the payment, because no request
                // device exists on this path.
                var session = await _cash.FindOpenSessionForPaymentAsync(null, ct);
                var payment = order.AddPayment(new PaymentDraft(PaymentType.AppBalance, tx.Amount,
                    ExternalTransactionId: cloudId.ToString("N")[..12], Reference: cloudId.ToString()), null, session?.Id, ctx);
                tx.LinkPayment(payment.Id, ctx.Now);
            }
        }

        // Yarış: aynı işlem birden fazla yoldan tamamlanabilir; kaybeden taraf güncel kaydı döner.
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            _logger.LogInformation("LoyaltyTransaction {Id} için yarış — zaten diğer tarafta işlendi", tx.Id);
            // Clearing the tracker drops every pending change from this call, including an added
            // payment, before the row another path saved is reread.
            _db.ChangeTracker.Clear();
            return ToDto(await _db.LoyaltyTransactions.AsNoTracking().FirstAsync(t => t.Id == transactionId, ct));
        }

        await PublishAsync(tx);
        if (order is not null)
        {
            try
            {
                // A failed receipt step after a background payment is only logged, because the
                // payment is already saved. Cancellation still propagates.
                var (_, refusal) = await Orders().MutateAsync(order, ctx, true, ct);
                if (refusal is not null)
                    _logger.LogWarning(refusal, "Arkaplan Paid sonrası fiş kuyruğa alınamadı.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Arkaplan Paid sonrası fiş kuyruğa alınamadı.");
            }
        }

        // Rewards unlocked are reported only for a Paid outcome, and as 0 for every other outcome.
        return ToDto(tx) with { RewardsUnlocked = status == LoyaltyTransactionStatus.Paid ? result.Value.RewardsUnlocked : 0 };
    }

    public async Task<LoyaltyTransactionDto> EarnAsync(Guid orderId, LoyaltyEarnRequest request, CancellationToken ct)
    {
        Ensure();
        var ctx = await _contexts.CreateAsync("Sadakat.Kazanım", false, ct);
        ctx.Require(Permission.TakePayment);
        var order = await LoadOrderAsync(orderId, ct);
        // Only a cancelled order is refused here; a closed order can still earn.
        if (order.Status == OrderStatus.Cancelled)
        {
            throw new DomainException("OrderLocked");
        }

        // App-balance payments are excluded from the earnable amount. For example, cash 100, card
        // 50 and app balance 30 earn on 150.
        var earnable = order.ActivePayments.Where(p => p.Type != PaymentType.AppBalance).Sum(p => p.Amount);
        if (earnable <= 0)
        {
            throw new DomainException("PaymentMustBeGreaterThanZero");
        }

        // Kazanım sipariş başına tektir — deneme kimliği yerine boş GUID.
        var key = DeriveKey("earn", order.Id, Guid.Empty);
        var tx = await _db.LoyaltyTransactions.FirstOrDefaultAsync(t => t.IdempotencyKey == key, ct);
        if (tx is { Status: LoyaltyTransactionStatus.Paid })
        {
            // Zaten işlenmiş — yeniden gönderilmez.
            return ToDto(tx);
        }

        // An existing record that is not Paid is retried with its stored amount, even if the
        // order's payments have changed since.
        if (tx is null)
        {
            tx = new LoyaltyTransaction(order.Id, LoyaltyTransactionKind.Earn, earnable, key, ctx.UserId, ctx.Now, deviceId: ctx.DeviceId);
            _db.LoyaltyTransactions.Add(tx);
            await _db.SaveChangesAsync(ct);
        }

        var invoiceId = $"{order.BusinessDate:yyyyMMdd}-{order.OrderNo}";
        var result = await _client.EarnAsync(request.QrToken, tx.Amount, invoiceId, tx.IdempotencyKey, ct);
        if (!result.Success)
        {
            // Ağ hatasında kayıt açık kalır ve aynı anahtarla yeniden denenebilir; kesin retde Failed.
            if (!result.IsNetworkError)
            {
                tx.Fail(result.ErrorCode ?? "LoyaltyRejected", ctx.Now);
            }

            // Also runs after a network error, which leaves the record untouched.
            await _db.SaveChangesAsync(ct);
            throw MapError(result.ErrorCode, result.Detail, result.Available, result.IsNetworkError, otherLocations: result.OtherLocations);
        }

        // Kazanım ödeme eklemez (toplam değişmez); yalnız puan/pul işlenir.
        tx.ApplyCloudResult(result.Value.Id, ParseStatus(result.Value.Status), result.Value.MemberDisplayName,
            result.Value.TotalPointsEarned, result.Value.TotalStarsEarned, null, null, ctx.Now);
        await _db.SaveChangesAsync(ct);
        await PublishAsync(tx);
        return ToDto(tx) with { RewardsUnlocked = result.Value.RewardsUnlocked };
    }

    public async Task<LoyaltyTransactionDto> VoidAsync(Guid orderId, Guid transactionId, LoyaltyVoidRequest request, CancellationToken ct)
    {
        Ensure();
        var ctx = await _contexts.CreateAsync("Sadakat.İptal", false, ct);
        // Voiding needs RefundPayment, not TakePayment like the other entry points.
        ctx.Require(Permission.RefundPayment);

        // The transaction must belong to the given order, otherwise it is reported as not found.
        var tx = await _db.LoyaltyTransactions.FirstOrDefaultAsync(t => t.Id == transactionId && t.OrderId == orderId, ct)
            ?? throw new NotFoundException("LoyaltyTransaction", transactionId);
        // Anything not Paid, or Paid without a cloud id, is refused with PaymentAlreadyVoided as
        // the detail.
        if (tx.Status != LoyaltyTransactionStatus.Paid || tx.CloudTransactionId is not { } cloudId)
        {
            throw new DomainException("LoyaltyVoidRejected", "PaymentAlreadyVoided");
        }

        var order = await LoadOrderAsync(orderId, ct);
        // A still-active linked payment on a locked order stops the void before the cloud is
        // contacted, so the cloud is not voided when the local payment cannot follow.
        if (tx.PaymentId is { } linkedPaymentId)
        {
            var linked = order.Payments.Any(p => p.Id == linkedPaymentId && !p.IsVoided);
            if (linked && !order.IsEditable)
            {
                throw new DomainException("OrderLocked");
            }
        }

        var result = await _client.VoidAsync(cloudId, request.Reason,
            ctx.Approver?.UserName ?? ctx.UserName, request.ManagerPin, ct);
        if (!result.Success)
        {
            // isVoid lets void-specific cloud codes map to LoyaltyVoidRejected.
            throw MapError(result.ErrorCode, result.Detail, result.Available, result.IsNetworkError, isVoid: true);
        }

        // Bağlı ödeme hâlâ geçerliyse yerelde de iptal edilir.
        if (tx.PaymentId is { } pid && order.Payments.Any(p => p.Id == pid && !p.IsVoided))
        {
            order.VoidPayment(pid, $"Sadakat iptali: {request.Reason}", ctx, false);
        }

        // Points and stamps are reset to 0 on the voided record.
        tx.ApplyCloudResult(cloudId, LoyaltyTransactionStatus.Voided, tx.MemberDisplayName, 0, 0, null, null, ctx.Now);
        await _db.SaveChangesAsync(ct);
        await PublishAsync(tx);
        // The order event is published even when no local payment needed voiding.
        await _events.OrderChanged(new OrderChangedEvent(order.Id, order.OrderNo, order.TableId, order.Type, order.Status,
            order.TotalAmount, order.PaidAmount, "PaymentVoided", ctx.Now, ctx.DeviceId));
        return ToDto(tx);
    }

    /// <summary>Ödül kuponunu cloud'da kullanılmış olarak işaretler; sipariş ödemesi oluşturmaz.</summary>
    public async Task<LoyaltyRewardDto> RedeemRewardAsync(string code, CancellationToken ct)
    {
        Ensure();
        (await _contexts.CreateAsync("Sadakat.Ödül", false, ct))
            .Require(Permission.TakePayment);

        var result = await _client.RedeemRewardAsync(code, ct);
        if (!result.Success)
        {
            throw MapError(result.ErrorCode, result.Detail, result.Available, result.IsNetworkError, otherLocations: result.OtherLocations);
        }

        var reward = result.Value;
        return new LoyaltyRewardDto(reward.Id, reward.Name, reward.Code, reward.Status,
            reward.RedeemedAt is { } redeemedAt ? new DateTimeOffset(redeemedAt) : null);
    }

    /// <summary>Siparişin tüm sadakat işlemleri, oluşturulma sırasıyla.</summary>
    public async Task<IReadOnlyList<LoyaltyTransactionDto>> ListAsync(Guid orderId, CancellationToken ct)
    {
        // Read without tracking and ordered by CreatedAt; an order with no transactions yields an
        // empty list.
        var txs = await _db.LoyaltyTransactions.AsNoTracking()
            .Where(t => t.OrderId == orderId)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct);
        return [.. txs.Select(ToDto)];
    }

    /// <summary>Lisans anahtarından işlem başına idempotency anahtarı türetir; türetilen baytlar sonra sıfırlanır.</summary>
    private string DeriveKey(string context, Guid orderId, Guid attemptId)
    {
        // The context label, order and attempt are all part of the derivation input, so "charge"
        // and "earn" keys for the same order differ. Lookups by key find an earlier record only if
        // the same input yields the same bytes.
        var keyBytes = _license.DeriveKey(LicenseModule.Loyalty, $"loyalty:{context}:{orderId:N}:{attemptId:N}");
        try
        {
            // 24 bytes encode to exactly 32 Base64Url characters with no padding, giving a
            // 36-character key with the prefix.
            return "loy_" + Base64Url.Encode(keyBytes.AsSpan(0, 24));
        }
        finally
        {
            // Runs even if encoding throws, so the derived bytes do not outlive the call.
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    private OrderService Orders() => _services.GetRequiredService<OrderService>();

    /// <summary>
    /// Loads lines with modifiers and payments, which AddPayment, VoidPayment and Balance work on.
    /// The split query keeps these collections in separate SQL queries instead of one joined
    /// result.
    /// </summary>
    private async Task<Order> LoadOrderAsync(Guid id, CancellationToken ct)
        => await _db.Orders
               .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
               .Include(o => o.Payments)
               .AsSplitQuery()
               .FirstOrDefaultAsync(o => o.Id == id, ct)
           ?? throw new NotFoundException("Order", id);

    /// <summary>
    /// The event carries its own UTC timestamp and is addressed to the requesting user and device,
    /// not to the current caller.
    /// </summary>
    private Task PublishAsync(LoyaltyTransaction tx) => _events.LoyaltyTransactionChanged(
        new LoyaltyTransactionEvent(tx.Id, tx.OrderId, tx.Kind, tx.Status, tx.Amount, tx.PaymentId, tx.ErrorCode, DateTimeOffset.UtcNow),
        tx.RequestedByUserId, tx.RequestedByDeviceId);

    // ------------------ Dönüşüm tabloları ------------------

    public static LoyaltyTransactionStatus ParseStatus(string status) => status switch
    {
        "Pending" => LoyaltyTransactionStatus.Pending,
        "Paid" => LoyaltyTransactionStatus.Paid,
        "Rejected" => LoyaltyTransactionStatus.Rejected,
        "TimedOut" => LoyaltyTransactionStatus.TimedOut,
        "Voided" => LoyaltyTransactionStatus.Voided,
        _ => LoyaltyTransactionStatus.Failed,
    };

    /// <summary>
    /// TimedOut is reported as "Cancelled". Any status not listed uses its enum name.
    /// </summary>
    private static string ToCloudStatus(LoyaltyTransactionStatus s) => s switch
    {
        LoyaltyTransactionStatus.Rejected => "Rejected",
        LoyaltyTransactionStatus.TimedOut => "Cancelled",
        _ => s.ToString(),
    };

    /// <summary>Cloud hata kodlarını kullanıcıya gösterilecek alan hatalarına eşler; bilinmeyenler "LoyaltyRejected".</summary>
    public static DomainException MapError(string? code, string? detail, decimal? available, bool network, bool isVoid = false, string? otherLocations = null) => network
        ? new DomainException("LoyaltyOffline")
        : code switch
        {
            "InsufficientBalance" => new DomainException("LoyaltyInsufficientBalance",
                MoneyMath.Format(available ?? 0, "TRY")),
            "MultipleCards" => new DomainException("LoyaltyMultipleCards",
                string.IsNullOrWhiteSpace(otherLocations) ? "?" : otherLocations, MoneyMath.Format(available ?? 0, "TRY")),
            "MemberMismatch" => new DomainException("LoyaltyMemberMismatch",
                string.IsNullOrWhiteSpace(otherLocations) ? "?" : otherLocations),
            "InvalidQrToken" => new DomainException("LoyaltyQrInvalid"),
            "InvalidApprovalCode" => new DomainException("LoyaltyApprovalWrongCode"),
            "ApprovalCodeLocked" => new DomainException("LoyaltyApprovalLocked"),
            "RewardNotFound" => new DomainException("LoyaltyRewardNotFound"),
            "RewardAlreadyRedeemed" => new DomainException("LoyaltyRejected", "LoyaltyRewardAlreadyRedeemed"),
            "MemberOutletNotAllowed" or "MemberNotSubscribed" => new DomainException("LoyaltyDisabled"),
            "MemberDeviceNotAllowed" or "MemberMonthlyLimit" or "AlreadyVoided" or "VoidWindowExpired" or "InvalidManagerPin" when isVoid
                => new DomainException("LoyaltyVoidRejected", detail ?? code),
            _ => new DomainException("LoyaltyRejected", detail ?? code ?? "Unknown"),
        };

    /// <summary>
    /// RewardsUnlocked is always 0 here; callers that know the count overwrite it with "with". An
    /// empty cloud id is reported as null.
    /// </summary>
    public static LoyaltyTransactionDto ToDto(LoyaltyTransaction t) => new(
        t.Id, t.OrderId, t.Kind, t.Status, t.Amount,
        t.CloudTransactionId is { } cloudId && cloudId != Guid.Empty ? cloudId : (Guid?)null,
        t.MemberDisplayName, t.PointsEarned, t.StampsEarned, t.ApprovalExpiresAt, t.PaymentId, t.ErrorCode, t.CreatedAt, t.UpdatedAt, 0);
}
