/*
 * Simulates a fiscal cash register entirely in memory. Every command override except disconnect
 * first awaits SimulateAsync, which waits the configured delay, honours cancellation and may throw
 * an injected fault; it then checks and changes receipt state under _sync. A sale moves through
 * BeginReceipt, AddLine or ApplyDiscount, AddPayment, and then Close or Void. Closing folds the
 * receipt's lines, totals and payments into daily accumulators, which X reports read and Z reports
 * read and then reset.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Simulator;

/// <summary>
/// Yazarkasa yerine geçen simülatör: donanımsız geliştirme, otomatik testler ve demo için.
/// Komut başına gecikme, enjekte edilebilir arıza ve Z raporu gecikmesi vardır
/// (yarış/race testleri için).
/// </summary>
public sealed class SimulatorFiscalDevice : FiscalDeviceBase
{
    private readonly SimulatorFiscalOptions _sim;
    /// <summary>
    /// Guards the fault collections, the open receipt, the counters and the daily lists.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// A set, so injecting the same persistent fault twice has no extra effect. TakeFault never
    /// consumes these, and GetStatus reports PaperOut and CoverOpen only from this set.
    /// </summary>
    private readonly HashSet<SimulatedFault> _persistentFaults = [];
    /// <summary>
    /// TakeFault dequeues only the head, and only when it matches the fault being checked. With
    /// [CardDeclined, ConnectionLost] queued, the next command's ConnectionLost check sees
    /// CardDeclined at the head and passes; ConnectionLost stays blocked until a card payment
    /// consumes CardDeclined.
    /// </summary>
    private readonly Queue<SimulatedFault> _oneShotFaults = new();

    private bool _connected;
    private string? _cashierId;
    /// <summary>
    /// Number of the last closed, voided or info document. A new receipt takes this plus one, and a
    /// Z report resets it to 0.
    /// </summary>
    private int _lastReceiptNo;
    /// <summary>
    /// Starts at max(1, StartZNo), for example 0 becomes 1, and is incremented after each Z report.
    /// </summary>
    private int _currentZNo;
    private OpenReceipt? _receipt;
    private TimeSpan _commandDelay;

    // Gün toplamları — Z raporuyla sıfırlanır.
    private readonly List<(FiscalLine Line, int? Dept)> _dailyLines = [];
    private readonly List<FiscalPayment> _dailyPayments = [];
    /// <summary>
    /// Per-receipt totals from closed receipts; DailyTotals builds the day's VAT breakdown and
    /// discount sum from these.
    /// </summary>
    private readonly List<FiscalTotals> _dailyReceiptTotals = [];
    private int _receiptCount;
    private int _voidCount;
    private decimal _voidTotal;
    /// <summary>
    /// Incremented for each approved card payment and never reset by a Z report, so authorisation
    /// codes keep rising across days.
    /// </summary>
    private int _authSeq;
    /// <summary>
    /// Extra wait applied only by ZReportCoreAsync, before the normal command delay.
    /// </summary>
    private TimeSpan _zDelay;

    /// <summary>
    /// DeviceId defaults to "SIM-1". The serial comes from the Simulator options, or from a fresh
    /// default options object when none are given.
    /// </summary>
    public SimulatorFiscalDevice(FiscalOptions? options = null, FiscalJournal? journal = null, TimeProvider? time = null)
        : base(new FiscalDeviceInfo(FiscalVendor.Simulator, options?.DeviceId ?? "SIM-1", "GALVOTEC ÖKC Simülatörü",
            (options?.Simulator ?? new SimulatorFiscalOptions()).SerialNo, "sim-1.0"),
            options, journal, time)
    {
        _sim = Options.Simulator;
        _currentZNo = Math.Max(1, _sim.StartZNo);
        // Negative configured delays clamp to zero, for example -50 ms becomes 0.
        _commandDelay = TimeSpan.FromMilliseconds(Math.Max(0, _sim.CommandDelayMs));
    }

    /// <summary>Arıza enjekte et. Persistent → ClearFaults çağrılana kadar geçerli kalır.</summary>
    public void InjectFault(SimulatedFault fault, bool persistent = false)
    {
        lock (_sync)
        {
            if (persistent) _persistentFaults.Add(fault);
            else _oneShotFaults.Enqueue(fault);
        }
    }

    public void ClearFaults()
    {
        lock (_sync)
        {
            _persistentFaults.Clear();
            _oneShotFaults.Clear();
        }
    }

    /// <summary>
    /// Her komuttaki simülatör gecikmesini değiştir (testler beklemeden çalışsın diye).
    /// </summary>
    public void SetCommandDelay(TimeSpan delay) => _commandDelay = delay;

    /// <summary>
    /// Z raporu komutlarına gecikme ekle — timeout/yarış testleri için.
    /// </summary>
    public void SetZReportDelay(TimeSpan delay) => _zDelay = delay;

    public void ResetZReportDelay() => _zDelay = TimeSpan.Zero;

    /// <summary>Tekrar komut gecikmesini options'taki varsayılan değere döndür.</summary>
    public void ResetCommandDelay() => _commandDelay = TimeSpan.FromMilliseconds(Math.Max(0, _sim.CommandDelayMs));

    /// <summary>Test/demo için anlık durum.</summary>
    public SimulatorSnapshot Snapshot
    {
        get
        {
            lock (_sync)
                return new SimulatorSnapshot(_lastReceiptNo, _currentZNo, _receiptCount, _voidCount,
                    _receipt is not null, _cashierId, DailyTotals());
        }
    }

    protected override async Task ConnectCoreAsync(CancellationToken ct)
    {
        await SimulateAsync(ct, false).ConfigureAwait(false);
        // Set only after the simulated delay and fault check pass, so an injected ConnectionLost
        // leaves the previous state unchanged.
        lock (_sync) _connected = true;
    }

    protected override Task DisconnectCoreAsync(CancellationToken ct)
    {
        // No delay and no fault check, so disconnect cannot fail in the simulator.
        lock (_sync) _connected = false;
        return Task.CompletedTask;
    }

    protected override async Task<FiscalStatus> GetStatusCoreAsync(CancellationToken ct)
    {
        await SimulateAsync(ct, false).ConfigureAwait(false);
        lock (_sync)
        {
            return new FiscalStatus
            {
                ConnectionState = _connected ? FiscalConnectionState.Connected : FiscalConnectionState.Disconnected,
                PaperOut = _persistentFaults.Contains(SimulatedFault.PaperOut),
                CoverOpen = _persistentFaults.Contains(SimulatedFault.CoverOpen),
                ReceiptOpen = _receipt is not null,
                CashierLoggedIn = _cashierId is not null,
                CurrentZNo = _currentZNo,
                LastReceiptNo = _lastReceiptNo,
                EkuNo = _sim.EkuNo,
                Timestamp = Now
            };
        }
    }

    protected override async Task<FiscalResult> CashierLoginCoreAsync(string cashierId, string? pin, CancellationToken ct)
    {
        await SimulateAsync(ct, false).ConfigureAwait(false);
        // Validation runs after the delay and fault check, so a queued fault can fire even when
        // the cashier id is blank.
        if (string.IsNullOrWhiteSpace(cashierId))
            throw new FiscalException(FiscalErrorCode.ValidationError, "Kasiyer kodu boş.");
        lock (_sync) _cashierId = cashierId;
        return Ok();
    }

    protected override async Task<FiscalResult> BeginReceiptCoreAsync(FiscalReceiptHeader header, CancellationToken ct)
    {
        // printing is true, so paper and cover faults can stop a receipt from opening.
        await SimulateAsync(ct, true).ConfigureAwait(false);
        lock (_sync)
        {
            // The cashier check applies only when RequireCashierLogin is enabled.
            if (Options.RequireCashierLogin && _cashierId is null)
                throw new FiscalException(FiscalErrorCode.CashierNotLoggedIn, "Kasiyer girişi yapılmadı.");
            if (_receipt is not null)
                throw new FiscalException(FiscalErrorCode.ReceiptAlreadyOpen, "Açık fiş var; önce kapatın ya da iptal edin.");

            // The number is provisional; _lastReceiptNo is committed only on close or void. Info
            // receipts are refused while a receipt is open, so no other document can take this
            // number meanwhile.
            _receipt = new OpenReceipt(_lastReceiptNo + 1, header);
            return Ok() with { ReceiptNo = _receipt.No };
        }
    }

    protected override async Task<FiscalResult> AddLineCoreAsync(FiscalLine line, int departmentNo, CancellationToken ct)
    {
        await SimulateAsync(ct, true).ConfigureAwait(false);
        lock (_sync)
        {
            var r = RequireReceipt();
            // Lines are frozen once any payment exists, so the totals that payments were checked
            // against cannot change.
            if (r.Payments.Count > 0)
                throw new FiscalException(FiscalErrorCode.InvalidState, "Ödeme başladıktan sonra satır eklenemez.");
            // A zero unit price is accepted; quantity must be strictly positive.
            if (line.Quantity <= 0 || line.UnitPrice < 0)
                throw new FiscalException(FiscalErrorCode.ValidationError, "Geçersiz miktar ya da fiyat.");

            r.Lines.Add((line, departmentNo));
            return Ok() with { ReceiptNo = r.No, Totals = r.Totals() };
        }
    }

    protected override async Task<FiscalResult> ApplyDiscountCoreAsync(FiscalAdjustment discount, CancellationToken ct)
    {
        await SimulateAsync(ct, true).ConfigureAwait(false);
        lock (_sync)
        {
            var r = RequireReceipt();
            if (r.Payments.Count > 0)
                throw new FiscalException(FiscalErrorCode.InvalidState, "Ödeme başladıktan sonra indirim uygulanamaz.");
            // Percent discounts are capped at 100; other kinds only need to be non-negative here.
            if (discount.Value < 0 || (discount.Kind == FiscalAdjustmentKind.Percent && discount.Value > 100))
                throw new FiscalException(FiscalErrorCode.ValidationError, "Geçersiz indirim.");

            // Only one discount slot exists, so a later discount replaces the earlier one.
            r.Discount = discount;
            return Ok() with { ReceiptNo = r.No, Totals = r.Totals() };
        }
    }

    protected override async Task<FiscalResult> SubtotalCoreAsync(CancellationToken ct)
    {
        await SimulateAsync(ct, false).ConfigureAwait(false);
        lock (_sync)
        {
            var r = RequireReceipt();
            return Ok() with { ReceiptNo = r.No, Totals = r.Totals() };
        }
    }

    protected override async Task<FiscalResult> AddPaymentCoreAsync(FiscalPayment payment, CancellationToken ct)
    {
        // Payments are not treated as printing, so only ConnectionLost can interrupt them at this
        // step.
        await SimulateAsync(ct, false).ConfigureAwait(false);
        lock (_sync)
        {
            var r = RequireReceipt();
            if (r.Lines.Count == 0)
                throw new FiscalException(FiscalErrorCode.InvalidState, "Satırsız fişe ödeme alınamaz.");
            if (payment.Amount <= 0)
                throw new FiscalException(FiscalErrorCode.ValidationError, "Ödeme tutarı sıfırdan büyük olmalı.");

            var totals = r.Totals();
            if (totals.Remaining <= 0)
                throw new FiscalException(FiscalErrorCode.InvalidState, "Fişin ödemesi tamamlandı.");
            // Nakit dışı ödeme kalan tutarı aşamaz (para üstü yalnız nakitte verilir).
            if (payment.Type != FiscalPaymentType.Cash && payment.Amount > totals.Remaining)
                throw new FiscalException(FiscalErrorCode.PaymentExceedsTotal, "Nakit dışı ödeme kalan tutarı aşamaz.");

            CardAuthorization? auth = null;
            if (payment.Type == FiscalPaymentType.Card)
            {
                // Runs after validation, so a rejected payment leaves a queued card fault in
                // place. Declined is checked before cancelled.
                if (TakeFault(SimulatedFault.CardDeclined))
                    throw new FiscalException(FiscalErrorCode.CardDeclined, "Kart reddedildi (banka yanıtı: 05).");
                if (TakeFault(SimulatedFault.CardCancelled))
                    throw new FiscalException(FiscalErrorCode.CardCancelled, "Kart işlemi müşteri tarafından iptal edildi.");

                // Sequence 1 gives auth code 100001. The masked PAN's last four digits are the
                // sequence modulo 10000, for example 12345 gives 2345.
                _authSeq++;
                auth = new CardAuthorization
                {
                    Approved = true,
                    AuthCode = (100000 + _authSeq).ToString("D6"),
                    MaskedPan = $"4543 60** **** {_authSeq % 10000:D4}",
                    BankName = _sim.CardBankName,
                    ResponseCode = "00",
                    Installments = payment.Installments
                };
            }

            // Recorded only after every check passes, so a declined card leaves the receipt
            // unchanged.
            r.Payments.Add(payment);
            return Ok() with { ReceiptNo = r.No, Totals = r.Totals(), Card = auth };
        }
    }

    protected override async Task<FiscalResult> CloseReceiptCoreAsync(IReadOnlyList<string> footerLines, CancellationToken ct)
    {
        await SimulateAsync(ct, true).ConfigureAwait(false);
        lock (_sync)
        {
            var r = RequireReceipt();
            var totals = r.Totals();
            if (r.Lines.Count == 0)
                throw new FiscalException(FiscalErrorCode.InvalidState, "Satırsız fiş kapatılamaz; iptal edin.");
            if (totals.Remaining > 0)
                throw new FiscalException(FiscalErrorCode.PaymentIncomplete, $"Ödeme eksik: kalan {totals.Remaining:0.00}.");

            // Commits the receipt number and folds the receipt into the day; nothing is added to
            // the daily lists before this point.
            _lastReceiptNo = r.No;
            _receiptCount++;
            _dailyLines.AddRange(r.Lines);
            _dailyReceiptTotals.Add(totals);
            foreach (var p in r.Payments) _dailyPayments.Add(p);
            // Para üstü nakitten düşer: Cash satırının NEGATİF halini yazıyoruz ki
            // günlük döküm nakit − para üstü = satış geliriyle tutsun.
            if (totals.Change > 0) _dailyPayments.Add(new FiscalPayment
            {
                Type = FiscalPaymentType.Cash,
                Amount = -totals.Change
            });
            // Clearing the open receipt lets the next BeginReceipt, info receipt or Z report
            // proceed.
            _receipt = null;
            return Ok() with { ReceiptNo = r.No, Totals = totals };
        }
    }

    protected override async Task<FiscalResult> VoidReceiptCoreAsync(string? reason, CancellationToken ct)
    {
        await SimulateAsync(ct, true).ConfigureAwait(false);
        lock (_sync)
        {
            var r = RequireReceipt();
            // Receipts with only cash payments can be voided; their payments are simply dropped.
            if (r.Payments.Any(p => p.Type == FiscalPaymentType.Card))
                throw new FiscalException(FiscalErrorCode.RecoveryRequired,
                    "Onaylı kart ödemesi olan fiş iptali için önce kart iadesi gerekir.");

            var totals = r.Totals();
            // A void consumes a document number and adds its Total to _voidTotal, but its lines
            // and payments stay out of the daily totals.
            _lastReceiptNo = r.No;
            _voidCount++;
            _voidTotal += totals.Total;
            _receipt = null;
            return Ok() with { ReceiptNo = r.No, Totals = totals };
        }
    }

    protected override async Task<FiscalResult> XReportCoreAsync(CancellationToken ct)
    {
        await SimulateAsync(ct, true).ConfigureAwait(false);
        // Reads the daily state without resetting it.
        lock (_sync) return Ok() with { Report = BuildReport(isZ: false) };
    }

    protected override async Task<FiscalResult> ZReportCoreAsync(CancellationToken ct)
    {
        // Waited outside the lock, before SimulateAsync. Cancelling the token ends the wait early.
        if (_zDelay > TimeSpan.Zero)
            await Task.Delay(_zDelay, Time, ct).ConfigureAwait(false);
        await SimulateAsync(ct, true).ConfigureAwait(false);
        lock (_sync)
        {
            // Checked after both delays, so a receipt opened during the wait makes the Z report
            // fail.
            if (_receipt is not null)
                throw new FiscalException(FiscalErrorCode.InvalidState, "Açık fiş varken Z raporu alınamaz.");

            // Built before the reset, so the report carries the day's figures and the Z number
            // before the increment.
            var report = BuildReport(isZ: true);
            var z = _currentZNo;

            _currentZNo++;
            _lastReceiptNo = 0; // fiş no her gün 1'den başlar
            _receiptCount = 0;
            _voidCount = 0;
            _voidTotal = 0;
            _dailyLines.Clear();
            _dailyPayments.Clear();
            _dailyReceiptTotals.Clear();

            // ZNo is overwritten because Ok() runs after the increment and would otherwise report
            // the next day's number.
            return Ok() with { ZNo = z, Report = report };
        }
    }

    protected override async Task<FiscalResult> InfoReceiptCoreAsync(InfoReceipt receipt, CancellationToken ct)
    {
        await SimulateAsync(ct, printing: true).ConfigureAwait(false); // bilgi/istek fişi de yazıcıdan çıkar
        lock (_sync)
        {
            if (_receipt is not null)
                throw new FiscalException(FiscalErrorCode.ReceiptAlreadyOpen, "Açık fiş varken bilgi fişi basılamaz.");
            if (receipt.Amount < 0)
                throw new FiscalException(FiscalErrorCode.ValidationError, "Geçersiz tutar.");

            // Takes the next document number but is not counted in _receiptCount.
            _lastReceiptNo += 1; // bilgi fişi de sıralı bir belge numarası alır
            return Ok() with { ReceiptNo = _lastReceiptNo };
        }
    }

    // ----------------------------------------------------------- yardımcılar

    private FiscalResult Ok() => new()
    {
        Success = true,
        ZNo = _currentZNo,
        EkuNo = _sim.EkuNo,
        Timestamp = Now
    };

    private OpenReceipt RequireReceipt() =>
        _receipt ?? throw new FiscalException(FiscalErrorCode.NoOpenReceipt, "Açık fiş yok.");

    /// <summary>
    /// Merges VAT rows across closed receipts by (Rate, DepartmentNo). For example, two receipts
    /// with rate 20, department 1 and gross amounts 50 and 70 give one row with gross 120. Total is
    /// the sum of those gross amounts, so voided receipts never count.
    /// </summary>
    private FiscalTotals DailyTotals()
    {
        var vat = _dailyReceiptTotals.SelectMany(t => t.VatBreakdown)
            .GroupBy(v => (v.Rate, v.DepartmentNo))
            .Select(g => new VatTotal(g.Key.Rate, g.Key.DepartmentNo, g.Sum(x => x.GrossAmount), g.Sum(x => x.VatAmount)))
            .OrderBy(v => v.Rate).ToList();

        // Grouped by (Type, Label). Paid includes the negative change rows, so cash received minus
        // change is what remains.
        var pays = _dailyPayments.GroupBy(p => (p.Type, p.Label))
            .Select(g => new PaymentTotal(g.Key.Type, g.Key.Label, g.Sum(x => x.Amount))).ToList();

        return new FiscalTotals
        {
            Total = vat.Sum(v => v.GrossAmount),
            VatTotal = vat.Sum(v => v.VatAmount),
            DiscountTotal = _dailyReceiptTotals.Sum(t => t.DiscountTotal),
            VatBreakdown = vat,
            Payments = pays,
            Paid = pays.Sum(p => p.Amount)
        };
    }

    private FiscalReport BuildReport(bool isZ) => new()
    {
        IsZReport = isZ,
        ZNo = _currentZNo,
        ReceiptCount = _receiptCount,
        VoidCount = _voidCount,
        VoidTotal = _voidTotal,
        Totals = DailyTotals(),
        Timestamp = Now
    };

    private bool TakeFault(SimulatedFault fault)
    {
        // Persistent faults fire on every matching check and are never consumed.
        if (_persistentFaults.Contains(fault)) return true;
        if (_oneShotFaults.Count > 0 && _oneShotFaults.Peek() == fault)
        {
            _oneShotFaults.Dequeue();
            return true;
        }
        return false;
    }

    private async Task SimulateAsync(CancellationToken ct, bool printing)
    {
        if (_commandDelay > TimeSpan.Zero)
            await Task.Delay(_commandDelay, Time, ct).ConfigureAwait(false);
        // Catches a cancelled token even when the delay is zero and Task.Delay was skipped.
        ct.ThrowIfCancellationRequested();

        lock (_sync)
        {
            // At most one fault is thrown per command, checked in this order. Non-printing
            // commands only check ConnectionLost, which is raised as the transient exception type.
            if (TakeFault(SimulatedFault.ConnectionLost))
                throw new FiscalTransientException("ÖKC bağlantısı koptu (simülasyon).");
            if (printing && TakeFault(SimulatedFault.PaperOut))
                throw new FiscalException(FiscalErrorCode.PaperOut, "Kağıt bitti. Rulo takıp işleme devam edin.");
            if (printing && TakeFault(SimulatedFault.CoverOpen))
                throw new FiscalException(FiscalErrorCode.CoverOpen, "Yazıcı kapağı açık.");
        }
    }

    /// <summary>
    /// Holds one in-progress receipt. Totals are recomputed from the current lines, discount and
    /// payments on every call instead of being cached.
    /// </summary>
    private sealed class OpenReceipt(int no, FiscalReceiptHeader header)
    {
        public int No { get; } = no;
        public FiscalReceiptHeader Header { get; } = header;
        public List<(FiscalLine Line, int? Dept)> Lines { get; } = [];
        public FiscalAdjustment? Discount { get; set; }
        public List<FiscalPayment> Payments { get; } = [];

        public FiscalTotals Totals() => FiscalMath.ComputeTotals(Lines, Discount, Payments);
    }
}
