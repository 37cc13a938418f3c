/*
 * Serializes all traffic to a fiscal cash register behind one async lock and wraps each protocol
 * command, which a derived class implements in its Core methods, with a connection check,
 * per-attempt timeouts, limited retries and a journal entry. Public calls either take the lock
 * briefly (connect, disconnect, status) or open a Session that holds the lock until it is
 * disposed. Session methods funnel through ExecuteAsync, which calls RunAsync and then
 * WriteJournalAsync. ProcessReceiptAsync validates a whole receipt before touching the lock. It
 * then drives login, begin, lines, discount, subtotal, payments and close in that order inside one
 * session, voiding the device receipt when a step fails before any approved card payment.
 * ConnectionState is shared by all paths: a ConnectionLost error marks it Faulted, so later
 * commands fail as NotConnected until a new session reconnects.
 */
using System.Runtime.CompilerServices;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Somut adaptörlerin ortak çekirdeği.
/// Kilitleme, iptal/yeniden deneme, zaman aşımı, fiş doğrulama ve
/// günlük kaydı buradadır.
/// Somut sürücü yalnızca protokol çağrılarını uygular.
/// </summary>
public abstract class FiscalDeviceBase : IFiscalDevice
{
    /// <summary>
    /// Single-permit semaphore used as an async mutex for the device. A Session keeps the permit
    /// from OpenSessionAsync until its DisposeAsync, so no other command can interleave with a
    /// receipt in progress.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Last status read from the device. GetStatusAsync returns it, marked Busy, while the lock is
    /// taken, so polling never waits on a running receipt.
    /// </summary>
    private FiscalStatus? _lastStatus;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked.Exchange in DisposeAsync so shutdown runs once.
    /// ThrowIfDisposed reads it on entry to the connect, disconnect, status and session calls.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Options are resolved first because the department mapper and the default journal are both
    /// built from them. A null TimeProvider falls back to the system clock, which Now and the retry
    /// delay both use.
    /// </summary>
    protected FiscalDeviceBase(FiscalDeviceInfo info, FiscalOptions? options = null,
        FiscalJournal? journal = null, TimeProvider? time = null)
    {
        Info = info;
        Options = options ?? new FiscalOptions();
        Time = time ?? TimeProvider.System;
        Departments = new DepartmentMapper(Options.Departments);
        Journal = journal ?? new FiscalJournal(Options.JournalPath);
    }

    public FiscalDeviceInfo Info { get; protected set; }
    public FiscalConnectionState ConnectionState { get; protected set; } = FiscalConnectionState.Disconnected;

    public FiscalJournal Journal { get; }

    protected FiscalOptions Options { get; }
    protected TimeProvider Time { get; }
    protected DepartmentMapper Departments { get; }
    /// <summary>
    /// Local wall-clock time from the injected TimeProvider, stamped on results, statuses and
    /// journal entries.
    /// </summary>
    protected DateTimeOffset Now => Time.GetLocalNow();

    // ---------- Somut sürücünün uygulaması gereken atomlar ----------

    protected abstract Task ConnectCoreAsync(CancellationToken ct);
    protected abstract Task DisconnectCoreAsync(CancellationToken ct);
    /// <summary>
    /// Implementations receive a token that RunAsync cancels after the command timeout. A
    /// FiscalTransientException whose CommandDelivered is false is the only failure RunAsync
    /// retries. A FiscalException with code ConnectionLost marks the device Faulted.
    /// </summary>
    protected abstract Task<FiscalStatus> GetStatusCoreAsync(CancellationToken ct);
    protected abstract Task<FiscalResult> CashierLoginCoreAsync(string cashierId, string? pin, CancellationToken ct);
    protected abstract Task<FiscalResult> BeginReceiptCoreAsync(FiscalReceiptHeader header, CancellationToken ct);
    /// <summary>
    /// departmentNo comes from DepartmentMapper.Resolve on the line and is looked up when the
    /// session sends that line.
    /// </summary>
    protected abstract Task<FiscalResult> AddLineCoreAsync(FiscalLine line, int departmentNo, CancellationToken ct);
    protected abstract Task<FiscalResult> ApplyDiscountCoreAsync(FiscalAdjustment discount, CancellationToken ct);
    protected abstract Task<FiscalResult> SubtotalCoreAsync(CancellationToken ct);
    protected abstract Task<FiscalResult> AddPaymentCoreAsync(FiscalPayment payment, CancellationToken ct);
    /// <summary>
    /// Receives an empty list rather than null when the session caller passes no footer.
    /// </summary>
    protected abstract Task<FiscalResult> CloseReceiptCoreAsync(IReadOnlyList<string> footerLines, CancellationToken ct);
    protected abstract Task<FiscalResult> VoidReceiptCoreAsync(string? reason, CancellationToken ct);
    protected abstract Task<FiscalResult> XReportCoreAsync(CancellationToken ct);
    protected abstract Task<FiscalResult> ZReportCoreAsync(CancellationToken ct);
    protected abstract Task<FiscalResult> InfoReceiptCoreAsync(InfoReceipt receipt, CancellationToken ct);

    // ---------- Genel akış ----------

    public async Task<FiscalStatus> ConnectAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // Waits at most LockWaitMs for the device; if the wait runs out, a FiscalException with
        // DeviceBusy is thrown instead of a status being returned.
        await AcquireAsync(TimeSpan.FromMilliseconds(Options.Timeouts.LockWaitMs), ct).ConfigureAwait(false);
        try
        {
            // Reconnects even when already Connected. Connection failures raised as
            // FiscalException come back as a Faulted status carrying the error code, not as an
            // exception, and the lock is released either way.
            return await ConnectUnlockedAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await AcquireAsync(TimeSpan.FromMilliseconds(Options.Timeouts.LockWaitMs), ct).ConfigureAwait(false);
        try
        {
            // DisconnectCoreAsync runs only when the state is not already Disconnected. If it
            // throws, the state stays as it was and no journal entry is written.
            if (ConnectionState != FiscalConnectionState.Disconnected)
                await DisconnectCoreAsync(ct).ConfigureAwait(false);
            ConnectionState = FiscalConnectionState.Disconnected;
            await WriteJournalAsync("Disconnect", null, FiscalResult.Ok(Now)).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async Task<FiscalStatus> GetStatusAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // Meşgul cihaz sorulmaz — bu yüzden kuyruk dolsa bile POS donmaz.
        if (!await _lock.WaitAsync(0, ct).ConfigureAwait(false))
        {
            // With no cached status yet, a minimal status carrying the current ConnectionState is
            // synthesized. The with-expression copies the record and flags it Busy with a fresh
            // timestamp.
            var last = _lastStatus ?? new FiscalStatus { ConnectionState = ConnectionState };
            return last with { Busy = true, Timestamp = Now };
        }
        try
        {
            // Only a Connected device is queried; any other state yields NotConnected without
            // touching the device.
            if (ConnectionState != FiscalConnectionState.Connected)
                return new FiscalStatus { ConnectionState = ConnectionState, Timestamp = Now,
                    LastError = FiscalErrorCode.NotConnected };

            // Runs through RunAsync directly rather than ExecuteAsync, so status polls are timed
            // out and retried but never journaled.
            var status = await RunAsync(GetStatusCoreAsync, Options.Timeouts.CommandTimeoutMs, ct)
                                    .ConfigureAwait(false);
            _lastStatus = status;
            return status;
        }
        catch (FiscalException ex)
        {
            // Only ConnectionLost changes the state. A timeout or other device error is reported
            // without marking the device Faulted, and the finally block still frees the lock.
            if (ex.Code == FiscalErrorCode.ConnectionLost) ConnectionState = FiscalConnectionState.Faulted;
            return new FiscalStatus
            {
                ConnectionState = ConnectionState, LastError = ex.Code,
                LastErrorMessage = ex.Message, Timestamp = Now
            };
        }
        finally { _lock.Release(); }
    }

    // ---------- Fiş akışı ----------

    /// <summary>
    /// Fişi doğrulayıp tek oturumda baştan sona yürütür; cihaz hatalarında
    /// sebebi açıklayan sonuç döndürür. Türetilen sınıflar yeniden tanımlayabilir.
    /// </summary>
    public virtual async Task<FiscalResult> ProcessReceiptAsync(FiscalReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // Doğrulama (toplam eşleşmesi dahil) kilitten ÖNCE — uyuşmazlıkta cihaza
        // hiçbir şey gitmez.
        var preview = Validate(receipt);
        // A non-null result from Validate is a rejection. It is journaled under ProcessReceipt
        // with only the ReferenceId as input and returned without opening a session.
        if (preview is not null)
        {
            await WriteJournalAsync("ProcessReceipt", new { receipt.ReferenceId }, preview).ConfigureAwait(false);
            return preview;
        }

        IFiscalSession session;
        try
        {
            // Opening the session takes the lock and connects if needed. A lock timeout
            // (DeviceBusy) or a failed connect becomes a failed result instead of an exception.
            session = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
        }
        catch (FiscalException ex)
        {
            return FiscalResult.Fail(ex.Code, ex.Message, Now);
        }

        // Disposing the session releases the lock. While the device is still Connected, it also
        // voids a begun receipt that has no payment yet, so early returns and exceptions below
        // leave no half receipt open.
        await using (session.ConfigureAwait(false))
        {
            FiscalResult? failure = null;
            // Login is skipped when no cashier id is given. A login or begin failure returns
            // without a void, because the session has not yet recorded an open receipt.
            if (!string.IsNullOrEmpty(receipt.CashierId))
            {
                var login = await session.CashierLoginAsync(receipt.CashierId, receipt.CashierPin, ct)
                                         .ConfigureAwait(false);
                if (!login.Success) { failure = login; return failure; }
            }

            // Only the reference id and customer go into the header; with a null customer the
            // device gets none.
            var begin = await session.BeginReceiptAsync(
                new FiscalReceiptHeader { ReferenceId = receipt.ReferenceId, Customer = receipt.Customer },
                ct).ConfigureAwait(false);
            if (!begin.Success) { failure = begin; return failure; }

            // A failing line, discount or subtotal voids the receipt through
            // VoidAfterFailureAsync, so the returned result carries both the device error and the
            // outcome of the void.
            foreach (var line in receipt.Lines)
            {
                var added = await session.AddLineAsync(line, ct).ConfigureAwait(false);
                if (!added.Success)
                {
                    failure = await VoidAfterFailureAsync(session, added, ct).ConfigureAwait(false);
                    return failure;
                }
            }

            if (receipt.ReceiptDiscount is not null)
            {
                var discounted = await session.ApplyDiscountAsync(receipt.ReceiptDiscount, ct)
                                              .ConfigureAwait(false);
                if (!discounted.Success)
                {
                    failure = await VoidAfterFailureAsync(session, discounted, ct).ConfigureAwait(false);
                    return failure;
                }
            }

            var subtotal = await session.SubtotalAsync(ct).ConfigureAwait(false);
            if (!subtotal.Success)
            {
                failure = await VoidAfterFailureAsync(session, subtotal, ct).ConfigureAwait(false);
                return failure;
            }

            // Yalnız onaylanan kart ödemeleri toplanır.
            CardAuthorization? lastCard = null;
            // Each entry pairs the payment's index in receipt.Payments with its amount and
            // approval. For example, payments [cash 20, approved card 80] yield one entry with
            // index 1 and amount 80.
            var cardPayments = new List<CardPaymentResult>();
            for (var i = 0; i < receipt.Payments.Count; i++)
            {
                var payment = receipt.Payments[i];
                var paid = await session.AddPaymentAsync(payment, ct).ConfigureAwait(false);
                if (!paid.Success)
                {
                    // Onaylı kart ödemesinden sonra fiş iptal edilmez; kart yanıtı
                    // çağırana döner.
                    if (lastCard is { Approved: true })
                    {
                        // Once an approved card payment exists, the receipt is left open and the
                        // result hands back every approval so far. Session dispose also skips the
                        // void, because _paymentTaken is already true.
                        failure = FiscalResult.Fail(FiscalErrorCode.RecoveryRequired,
                            $"Onaylı kart ödemesinden sonra hata: {paid.ErrorMessage}. " +
                            "Fiş açık; ödemeyi tamamlayın ya da kart iadesiyle iptal edin.", Now) with
                        {
                            Card = lastCard,
                            CardPayments = cardPayments
                        };
                        return failure;
                    }
                    // Without an approved card, the receipt is voided even if earlier cash
                    // payments were accepted.
                    failure = await VoidAfterFailureAsync(session, paid, ct).ConfigureAwait(false);
                    return failure;
                }
                // Declined and non-card payments leave lastCard unchanged, while a later approved
                // card overwrites it. As a result, Card holds the most recent approval and
                // CardPayments holds all of them.
                if (paid.Card is { Approved: true } card)
                {
                    lastCard = card;
                    cardPayments.Add(new CardPaymentResult(i, payment.Amount, card));
                }
            }

            // The close result is returned whether or not it succeeded; no void follows a failed
            // close.
            var closed = await session.CloseReceiptAsync(receipt.FooterLines, ct).ConfigureAwait(false);

            // Card data is attached even when the close failed, so the caller can see which
            // approvals belong to the receipt.
            return lastCard is null
                ? closed
                : closed with
                {
                    Card = lastCard,
                    CardPayments = cardPayments
                };
        }
    }

    /// <summary>
    /// Each report opens its own session. It therefore waits for the lock like a receipt would, and
    /// the session ends right after the single command.
    /// </summary>
    public Task<FiscalResult> PrintXReportAsync(CancellationToken ct = default)
        => WithSessionAsync(s => s.PrintXReportAsync(ct), ct);

    public Task<FiscalResult> PrintZReportAsync(CancellationToken ct = default)
        => WithSessionAsync(s => s.PrintZReportAsync(ct), ct);

    public Task<FiscalResult> PrintInfoReceiptAsync(InfoReceipt receipt, CancellationToken ct = default)
        => WithSessionAsync(s => s.PrintInfoReceiptAsync(receipt, ct), ct);

    // ---------- Oturum ----------

    /// <summary>
    /// Birden çok adımlık fiş/fiş-içi işlem için oturum açar: cihaz kilidi alınır,
    /// bağlı değilse bağlanılır; oturum boyunca eş zamanlı komut gitmez.
    /// Blok bitince (<c>await using</c>) oturum sonlanır ve kilit bırakılır.
    /// </summary>
    public async Task<IFiscalSession> OpenSessionAsync(TimeSpan? waitTimeout = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // An explicit waitTimeout overrides LockWaitMs. For example, TimeSpan.Zero fails at once
        // with DeviceBusy while another session holds the lock.
        await AcquireAsync(waitTimeout ?? TimeSpan.FromMilliseconds(Options.Timeouts.LockWaitMs),
            ct).ConfigureAwait(false);
        try
        {
            // A device left Faulted or Disconnected is reconnected here, which is how a new
            // session recovers after ConnectionLost.
            if (ConnectionState != FiscalConnectionState.Connected)
            {
                var status = await ConnectUnlockedAsync(ct).ConfigureAwait(false);
                // A failed connect surfaces as an exception. A status that reports no error code
                // is mapped to NotConnected, so the thrown code is not None.
                if (!status.IsConnected)
                    throw new FiscalException((status.LastError is FiscalErrorCode.None
                            ? FiscalErrorCode.NotConnected : status.LastError)!,
                        status.LastErrorMessage ?? "ÖKC'ye bağlanılamadı.");
            }
            // From here the permit belongs to the Session, and on the success path its
            // DisposeAsync is where it is released.
            return new Session(this);
        }
        catch
        {
            // On any failure, including caller cancellation or a non-fiscal exception while
            // connecting, the permit is returned before rethrowing, since no Session exists to
            // release it.
            _lock.Release();
            throw;
        }
    }

    /// <summary>
    /// Handle for one holding of the lock. It tracks whether a receipt is open and whether a
    /// payment was accepted, and these two flags decide what DisposeAsync does.
    /// </summary>
    private sealed class Session : IFiscalSession
    {
        private readonly FiscalDeviceBase _d;
        private int _disposed;
        /// <summary>
        /// Set only by a successful BeginReceipt and cleared by a successful close or void.
        /// </summary>
        private bool _receiptOpen;
        /// <summary>
        /// Reset by BeginReceipt and set by the first successful payment. It stays set even if
        /// later payments fail.
        /// </summary>
        private bool _paymentTaken;

        public Session(FiscalDeviceBase device) => _d = device;

        private FiscalTimeoutOptions T => _d.Options.Timeouts;

        public Task<FiscalResult> CashierLoginAsync(string cashierId, string? pin = null, CancellationToken ct = default)
            => Run("CashierLogin", new { cashierId },
                c => _d.CashierLoginCoreAsync(cashierId, pin, c), T.CommandTimeoutMs, ct);

        public async Task<FiscalResult> BeginReceiptAsync(FiscalReceiptHeader? header = null, CancellationToken ct = default)
        {
            var h = header ?? new FiscalReceiptHeader();
            // The journal records ReferenceId and, for the customer, only "***" when a TaxId
            // exists, so the tax number itself is not passed to the journal.
            var result = await Run("BeginReceipt", new { h.ReferenceId, Customer = h.Customer?.TaxId is null ? null : "***" },
                c => _d.BeginReceiptCoreAsync(h, c), T.CommandTimeoutMs, ct).ConfigureAwait(false);
            // Beginning a new receipt clears the payment flag left from any earlier receipt in the
            // same session.
            if (result.Success) { _receiptOpen = true; _paymentTaken = false; }
            return result;
        }

        /// <summary>
        /// The department is resolved inside the delegate, so the lookup repeats on each attempt
        /// RunAsync makes.
        /// </summary>
        public Task<FiscalResult> AddLineAsync(FiscalLine line, CancellationToken ct = default)
            => Run("AddLine", line,
                c => _d.AddLineCoreAsync(line, _d.Departments.Resolve(line), c), T.CommandTimeoutMs, ct);

        public Task<FiscalResult> ApplyDiscountAsync(FiscalAdjustment discount, CancellationToken ct = default)
            => Run("ApplyDiscount", discount, c => _d.ApplyDiscountCoreAsync(discount, c), T.CommandTimeoutMs, ct);

        public Task<FiscalResult> SubtotalAsync(CancellationToken ct = default)
            => Run("Subtotal", null, _d.SubtotalCoreAsync, T.CommandTimeoutMs, ct);

        public async Task<FiscalResult> AddPaymentAsync(FiscalPayment payment, CancellationToken ct = default)
        {
            // Card payments get CardPaymentTimeoutMs, and like every other timeout it applies per
            // attempt.
            var timeout = payment.Type == FiscalPaymentType.Card
                ? T.CardPaymentTimeoutMs
                : T.CommandTimeoutMs;
            var result = await Run("AddPayment", payment, c => _d.AddPaymentCoreAsync(payment, c), timeout, ct).ConfigureAwait(false);
            if (result.Success) _paymentTaken = true;
            return result;
        }

        public async Task<FiscalResult> CloseReceiptAsync(IReadOnlyList<string>? footerLines = null, CancellationToken ct = default)
        {
            var result = await Run("CloseReceipt", null,
                c => _d.CloseReceiptCoreAsync(footerLines ?? Array.Empty<string>(), c),
                T.CommandTimeoutMs, ct).ConfigureAwait(false);
            if (result.Success) _receiptOpen = false;
            return result;
        }

        public async Task<FiscalResult> VoidReceiptAsync(string? reason, CancellationToken ct = default)
        {
            // A failed void leaves _receiptOpen set, so DisposeAsync may attempt another void when
            // no payment was taken.
            var result = await Run("VoidReceipt", new { reason },
                c => _d.VoidReceiptCoreAsync(reason, c), T.CommandTimeoutMs, ct).ConfigureAwait(false);
            if (result.Success) _receiptOpen = false;
            return result;
        }

        public Task<FiscalResult> PrintXReportAsync(CancellationToken ct = default)
            => Run("XReport", null, _d.XReportCoreAsync, T.ReportTimeoutMs, ct);

        /// <summary>
        /// The Z report uses the overridable ZReportTimeoutMs, while the X report reads
        /// ReportTimeoutMs directly.
        /// </summary>
        public Task<FiscalResult> PrintZReportAsync(CancellationToken ct = default)
            => Run("ZReport", null, _d.ZReportCoreAsync, _d.ZReportTimeoutMs, ct);

        public Task<FiscalResult> PrintInfoReceiptAsync(InfoReceipt receipt, CancellationToken ct = default)
            => Run("InfoReceipt", new { receipt.Kind, receipt.DocumentNo, receipt.Amount },
                c => _d.InfoReceiptCoreAsync(receipt, c), T.CommandTimeoutMs, ct);

        public async ValueTask DisposeAsync()
        {
            // The Interlocked guard turns a second dispose into a no-op, so the semaphore is
            // released once. A second Release on this one-permit semaphore could throw
            // SemaphoreFullException.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            try
            {
                // Cihaza gönderilmemiş yerel fiş varsa önce o atılır;
                // bu durumda cihaza iptal komutu gitmez.
                if (_receiptOpen && _d.DiscardUnsentReceipt())
                {
                    // A derived class that keeps the receipt locally reports it as discarded. Only
                    // a journal entry is written and the device void below is skipped.
                    await _d.WriteJournalAsync("DiscardLocalReceipt",
                        new { reason = "Oturum kapandı, cihaza gönderilmemiş sepet atıldı" },
                        FiscalResult.Ok(_d.Now)).ConfigureAwait(false);
                    return;
                }
                // Fiş açıkken oturum kapandıysa ve ödeme alınmadıysa yarım fişi iptal et;
                // cihazda açık fiş bırakılmaz.
                if (_receiptOpen && !_paymentTaken && _d.ConnectionState == FiscalConnectionState.Connected)
                    await _d.ExecuteAsync("VoidReceipt", new { reason = "Oturum kapandı, yarım fiş iptal" },
                        c => _d.VoidReceiptCoreAsync("Oturum kapandı, yarım fiş iptal", c),
                        T.CommandTimeoutMs, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Oturum sonlanışında temizlik best-effort; arayanın işi bitti, hatayı yutuyoruz.
            }
            finally
            {
                // Runs whatever the cleanup did, including a swallowed void error, so the device
                // is freed when the session ends.
                _d._lock.Release();
            }
        }

        private Task<FiscalResult> Run(string op, object? input,
            Func<CancellationToken, Task<FiscalResult>> fn, int timeoutMs, CancellationToken ct)
        {
            // Calls after dispose throw, since the session no longer owns the lock.
            ObjectDisposedException.ThrowIf(_disposed == 1, this);
            return _d.ExecuteAsync(op, input, fn, timeoutMs, ct);
        }
    }

    /// <summary>
    /// Fiş akışı yarıda hata verdiyse cihazda bırakılan açık fişi iptal eder;
    /// iptalin sonucu özgün hatanın mesajına eklenir.
    /// </summary>
    private static async Task<FiscalResult> VoidAfterFailureAsync(IFiscalSession session,
        FiscalResult failure, CancellationToken ct)
    {
        // The void reason embeds the original error. For example, failure "X" with a successful
        // void returns "X (fiş iptal edildi)", and ReceiptNo comes from the void result when it
        // has one, otherwise from the failure.
        var voided = await session.VoidReceiptAsync("Fiş akışı hatası: " + failure.ErrorMessage, ct)
                                  .ConfigureAwait(false);
        return failure with
        {
            ErrorMessage = failure.ErrorMessage +
                (voided.Success ? " (fiş iptal edildi)" : " (fiş iptal edilemedi: " + voided.ErrorMessage + ")"),
            ReceiptNo = voided.Success ? voided.ReceiptNo ?? failure.ReceiptNo : failure.ReceiptNo
        };
    }

    // ---------- Ortak seremoni: operation → sonuç → journal ----------

    private async Task<FiscalResult> ExecuteAsync(string operation, object? input,
        Func<CancellationToken, Task<FiscalResult>> fn, int timeoutMs, CancellationToken ct)
    {
        FiscalResult result;
        try
        {
            // The Connected check runs for every command. After ConnectionLost marks the device
            // Faulted, the rest of the session fails fast with NotConnected instead of reaching
            // the device.
            if (ConnectionState != FiscalConnectionState.Connected)
                throw new FiscalException(FiscalErrorCode.NotConnected, "ÖKC bağlı değil.");
            result = await RunAsync(fn, timeoutMs, ct).ConfigureAwait(false);
        }
        catch (FiscalException ex)
        {
            // Fiscal errors become a failed result rather than an exception. Caller cancellation
            // and other exception types pass through without a journal entry.
            if (ex.Code == FiscalErrorCode.ConnectionLost) ConnectionState = FiscalConnectionState.Faulted;
            result = FiscalResult.Fail(ex.Code, ex.Message, Now);
        }

        // Every command that ends here is journaled, success or failure, with the input object the
        // session passed.
        await WriteJournalAsync(operation, input, result).ConfigureAwait(false);
        return result;
    }

    // ---------- İptal + yeniden deneme ----------

    protected async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation, int timeoutMs, CancellationToken ct)
    {
        // At least one attempt is made even if MaxAttempts is zero or negative. For example,
        // MaxAttempts 3 allows two retries, and a third undelivered failure propagates.
        var max = Math.Max(1, Options.Retry.MaxAttempts);
        for (var attempt = 1; ; attempt++)
        {
            // A fresh linked source per attempt gives each try the full timeoutMs. For example, 3
            // attempts at 5000 ms plus the retry delays can take over 15 s.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(timeoutMs);
            try
            {
                return await operation(budget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the caller did not request is treated as the budget expiring, so
                // it is reported as Timeout and not retried. A caller cancellation escapes as
                // OperationCanceledException.
                throw new FiscalException(FiscalErrorCode.Timeout, $"ÖKC {timeoutMs} ms içinde yanıt vermedi.");
            }
            catch (FiscalTransientException tx) when (!tx.CommandDelivered && attempt < max)
            {
                // Sadece "komut cihaza ulaşmadı" olduğu kesinse, kısa beklemeyle tekrar
                // dene. Böylece aynı komut cihazda iki kez işlenmez.
                await Task.Delay(TimeSpan.FromMilliseconds(Options.Retry.DelayMs), Time, ct).ConfigureAwait(false);
            }
        }
    }
    // ---------- Destek ----------

    private async Task<FiscalStatus> ConnectUnlockedAsync(CancellationToken ct)
    {
        // Connect and the first status query each get their own timeout. If the status query fails
        // after a successful connect, the catch still marks the device Faulted.
        ConnectionState = FiscalConnectionState.Connecting;
        try
        {
            await RunAsync(async c => { await ConnectCoreAsync(c).ConfigureAwait(false); return true; },
                Options.Timeouts.ConnectTimeoutMs, ct).ConfigureAwait(false);
            // Set before the status query, because a FiscalException in that query moves the state
            // on to Faulted.
            ConnectionState = FiscalConnectionState.Connected;

            var status = await RunAsync(GetStatusCoreAsync, Options.Timeouts.CommandTimeoutMs, ct).ConfigureAwait(false);
            // The fresh status seeds the cache that busy status polls return.
            _lastStatus = status;

            await WriteJournalAsync("Connect", null, FiscalResult.Ok(Now)).ConfigureAwait(false);
            return status;
        }
        catch (FiscalException ex)
        {
            // Fiscal failures are journaled and returned as a status, so ConnectAsync and
            // OpenSessionAsync see a result here rather than an exception.
            ConnectionState = FiscalConnectionState.Faulted;
            await WriteJournalAsync("Connect", null, FiscalResult.Fail(ex.Code, ex.Message, Now)).ConfigureAwait(false);
            return new FiscalStatus { ConnectionState = ConnectionState, LastError = ex.Code,
                LastErrorMessage = ex.Message, Timestamp = Now };
        }
        catch
        {
            // Anything else, such as a caller cancellation, leaves the device Disconnected and
            // propagates. OpenSessionAsync then releases the lock.
            ConnectionState = FiscalConnectionState.Disconnected;
            throw;
        }
    }

    private async Task AcquireAsync(TimeSpan wait, CancellationToken ct)
    {
        var acquired = await _lock.WaitAsync(wait, ct).ConfigureAwait(false);
        if (!acquired) throw new FiscalException(FiscalErrorCode.DeviceBusy, "ÖKC başka bir işlemde; lütfen bekleyin.");
    }

    private async Task<FiscalResult> WithSessionAsync(
        Func<IFiscalSession, Task<FiscalResult>> action, CancellationToken ct)
    {
        IFiscalSession session;
        // Lock and connect failures become a failed result, just as in ProcessReceiptAsync.
        try { session = await OpenSessionAsync(ct: ct).ConfigureAwait(false); }
        catch (FiscalException ex) { return FiscalResult.Fail(ex.Code, ex.Message, Now); }
        await using (session.ConfigureAwait(false))
            return await action(session).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the receipt may be sent, otherwise the first failing check as a failed
    /// result. Checks run in order, so a receipt with no payments and an invalid customer reports
    /// the customer.
    /// </summary>
    protected virtual FiscalResult? Validate(FiscalReceipt receipt)
    {
        if (receipt.Lines.Count == 0)
            return Invalid("Fişte satır yok.");

        // Her satırın departmanı önceden çözülür (bulunamazsa fiş açılmaz).
        foreach (var line in receipt.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.Name)) return Invalid("Satır adı boş.");
            if (line.Quantity <= 0) return Invalid($"Geçersiz miktar: {line.Name}.");
            if (line.UnitPrice < 0) return Invalid($"Geçersiz fiyat: {line.Name}.");
            // TryResolve is checked here so that the later Resolve calls, in the totals below and
            // in AddLine during processing, do not meet an unmapped VAT rate.
            if (!Departments.TryResolve(line, out _))
                return FiscalResult.Fail(FiscalErrorCode.VatRateNotMapped,
                    $"%{line.VatRate} KDV oranı için ÖKC departmanı tanımlı değil (satır: {line.Name}).", Now);
        }

        // Only a present customer is checked; a null customer is accepted.
        if (receipt.Customer is not null && !TaxIdValidator.IsValid(receipt.Customer.TaxId))
            return Invalid("Müşteri VKN/TCKN geçersiz.");

        if (receipt.Payments.Count == 0)
            return Invalid("Ödeme yok.");
        // Zero or negative amounts are rejected for every payment type.
        if (receipt.Payments.Any(p => p.Amount <= 0))
            return Invalid("Ödeme tutarı sıfırdan büyük olmalı.");

        // Totals are computed with the same department mapping the device receives, together with
        // the receipt discount and payments.
        var totals = FiscalMath.ComputeTotals(
            receipt.Lines.Select(l => (l, (int?)Departments.Resolve(l))), receipt.ReceiptDiscount, receipt.Payments);

        // For example, a Total of 100.00 against Paid 90.00 fails as PaymentIncomplete before any
        // device call.
        if (totals.Paid < totals.Total)
            return FiscalResult.Fail(FiscalErrorCode.PaymentIncomplete,
                $"Ödeme eksik: toplam {totals.Total:0.00}, ödenen {totals.Paid:0.00}.", Now);

        // Para üstü yalnız nakitten verilebilir: nakit dışı ödemeler toplamı aşamaz.
        var nonCash = receipt.Payments.Where(p => p.Type != FiscalPaymentType.Cash).Sum(p => p.Amount);
        // For example, total 100 paid with card 60 and cash 50 passes (non-cash 60 does not exceed
        // 100), but card 120 alone fails because non-cash 120 exceeds 100.
        if (nonCash > totals.Total)
            return FiscalResult.Fail(FiscalErrorCode.PaymentExceedsTotal,
                "Nakit dışı ödemeler toplamı aşamaz (para üstü yalnız nakitten verilir).", Now);

        return null;

        FiscalResult Invalid(string message) => FiscalResult.Fail(FiscalErrorCode.ValidationError, message, Now);
    }

    /// <summary>
    /// Z raporu için zaman aşımı; türetilen sınıflar değiştirebilir.
    /// </summary>
    protected virtual int ZReportTimeoutMs => Options.Timeouts.ReportTimeoutMs;

    /// <summary>
    /// Cihaza hiç gitmemiş açık fiş varsa onu yerelde atıp true döner.
    /// </summary>
    protected virtual bool DiscardUnsentReceipt() => false;

    /// <summary>
    /// Builds one entry from the operation name, the input converted by FiscalJournal.ToElement,
    /// and the result's success flag, error, receipt and Z numbers and total.
    /// </summary>
    protected Task WriteJournalAsync(string operation, object? input, FiscalResult result)
        => Journal.WriteAsync(new FiscalJournalEntry
        {
            Timestamp = Now,
            DeviceId = Info.DeviceId,
            Operation = operation,
            Input = FiscalJournal.ToElement(input),
            Success = result.Success,
            ErrorCode = result.ErrorCode,
            ErrorMessage = result.ErrorMessage,
            ReceiptNo = result.ReceiptNo,
            ZNo = result.ZNo,
            Total = result.Totals?.Total
        });

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed == 1, this);

    /// <summary>
    /// Device shutdown waits LockWaitMs for any running session. If the lock is not free by then,
    /// the disconnect is skipped and the state is left unchanged.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once, and entry points that call
        // ThrowIfDisposed then throw ObjectDisposedException.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        if (await _lock.WaitAsync(TimeSpan.FromMilliseconds(Options.Timeouts.LockWaitMs)).ConfigureAwait(false))
        {
            try
            {
                // Errors from DisconnectCoreAsync are swallowed, and the state still becomes
                // Disconnected before the permit is returned.
                if (ConnectionState != FiscalConnectionState.Disconnected)
                    await DisconnectCoreAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Cihaz kapatılırken bile POS'u patlatmayız; durum yine de Disconnected'a çekilir.
            }
            finally
            {
                ConnectionState = FiscalConnectionState.Disconnected;
                _lock.Release();
            }
        }
        // Called whether or not the disconnect ran.
        GC.SuppressFinalize(this);
    }
}
