/*
 * Models one cash drawer shift. Open creates the session with a rounded opening float. The Add
 * methods append typed cash movements while the session is open, and Close stores the counted
 * cash, the expected cash and their difference, then marks the session Closed. Every Add method
 * and Close first checks a permission on OpContext and then calls EnsureOpen, so no movement can
 * be added once Close has run. Movements carry a Kind, an optional Purpose and RefId or reversal
 * links, and the totals filter on these. CashMovement and CashCountLine have only private or
 * internal constructors and take the session Id as their parent key.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Cash;

public sealed class CashRegisterSession : Entity
{
    /// <summary>
    /// Used as the fixed Reason text for owner draws and their reversals.
    /// </summary>
    public const string OwnerDrawReason = "Patron çekimi";
    public const string OwnerDrawReversalReason = "Patron çekimi düzeltmesi";
    /// <summary>
    /// The session owns this list and exposes it read-only, and every total below is recomputed
    /// from it on each read.
    /// </summary>
    private readonly List<CashMovement> _movements = [];
    /// <summary>
    /// Filled only by Close, with one line per denomination counted above zero.
    /// </summary>
    private readonly List<CashCountLine> _countLines = [];

    private CashRegisterSession()
    {
        RegisterName = string.Empty;
        OpenedByName = string.Empty;
    }

    public string RegisterName { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public CashSessionStatus Status { get; private set; }
    public Guid? DeviceId { get; private set; }
    /// <summary>Tek fiziksel kasa kimliği. Yalnız açık oturumda ve henüz atanmamışsa
    /// bağlanır; null = kasaya bağlanmamış oturum.</summary>
    public Guid? RegisterId { get; private set; }

    /// <summary>
    /// Does nothing on a closed session, and ??= keeps the first id, so a later call with a
    /// different id is ignored.
    /// </summary>
    public void LinkRegister(Guid registerId)
    {
        if (Status == CashSessionStatus.Open) RegisterId ??= registerId;
    }
    public decimal OpeningCash { get; private set; }
    public Guid OpenedByUserId { get; private set; }
    public string OpenedByName { get; private set; }
    public DateTimeOffset OpenedAt { get; private set; }
    public DateTimeOffset? ClosedAt { get; private set; }
    public Guid? ClosedByUserId { get; private set; }
    public string? ClosedByName { get; private set; }
    public decimal CashSalesTotal { get; private set; }
    public decimal ExpectedCash { get; private set; }
    public decimal CountedCash { get; private set; }
    public decimal Difference { get; private set; }
    public string? CloseNote { get; private set; }
    public IReadOnlyList<CashMovement> Movements => _movements;
    public IReadOnlyList<CashCountLine> CountLines => _countLines;

    /// <summary>
    /// Sums every In movement whatever its Kind, so loyalty top-ups, deposits and reversals all
    /// count here.
    /// </summary>
    public decimal MovementsIn => _movements.Where(m => m.Type == CashMovementType.In).Sum(m => m.Amount);
    public decimal MovementsOut => _movements.Where(m => m.Type == CashMovementType.Out).Sum(m => m.Amount);

    public static CashRegisterSession Open(
        string registerName,
        decimal openingCash,
        DateOnly businessDate,
        Guid? deviceId,
        OpContext ctx,
        Guid? registerId = null)
    {
        // Zero opening cash is allowed and only negative amounts are rejected. The register name
        // is required and limited to 40 characters.
        ctx.Require(Permission.OpenShift);

        if (openingCash < 0)
        {
            throw new DomainException("amount_invalid");
        }

        return new CashRegisterSession
        {
            RegisterName = RequireText(registerName, "name_required", 40), BusinessDate = businessDate,
            Status = CashSessionStatus.Open, DeviceId = deviceId, RegisterId = registerId, OpeningCash = MoneyMath.Round(openingCash),
            OpenedByUserId = ctx.UserId, OpenedByName = ctx.UserName, OpenedAt = ctx.Now
        };
    }

    public CashMovement AddMovement(CashMovementType type, decimal amount, string? reason, OpContext ctx)
    {
        // Plain manual movement with Kind Manual and no Purpose. If OptionalText returns null, the
        // method throws reason_required.
        ctx.Require(Permission.OpenShift);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var normalizedReason = OptionalText(reason, 200)
            ?? throw new DomainException("reason_required");
        var movement = new CashMovement(
            Id, type, MoneyMath.Round(amount), normalizedReason, ctx.UserId, ctx.UserName, ctx.Now);
        _movements.Add(movement);
        return movement;
    }

    /// <summary>Sadakat yükleme/iade bakiye hareketi — Kind=LoyaltyTopUp ile işaretlenir,
    /// izlenebilirlik için oturum içine düşer.</summary>
    public CashMovement AddLoyaltyTopUpMovement(
        CashMovementType type, decimal amount, string reason, Guid topUpId, OpContext ctx)
    {
        // Needs TakePayment rather than OpenShift. topUpId becomes RefId, and the movement feeds
        // LoyaltyTopUpIn or LoyaltyTopUpOut according to its Type.
        ctx.Require(Permission.TakePayment);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var normalized = OptionalText(reason, 200)
            ?? throw new DomainException("reason_required");
        var movement = new CashMovement(Id, type, MoneyMath.Round(amount), normalized,
            ctx.UserId, ctx.UserName, ctx.Now, CashMovementKind.LoyaltyTopUp, topUpId);
        _movements.Add(movement);
        return movement;
    }

    /// <summary>Rezervasyon peşinatı hareketi — Kind=ReservationDeposit ile işaretlenir.</summary>
    public CashMovement AddReservationDepositMovement(
        CashMovementType type, decimal amount, string reason, Guid reservationId, OpContext ctx)
    {
        // Same flow as the loyalty movement, with reservationId stored as RefId and Kind
        // ReservationDeposit.
        ctx.Require(Permission.TakePayment);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var normalized = OptionalText(reason, 200)
            ?? throw new DomainException("reason_required");
        var movement = new CashMovement(Id, type, MoneyMath.Round(amount), normalized,
            ctx.UserId, ctx.UserName, ctx.Now, CashMovementKind.ReservationDeposit, reservationId);
        _movements.Add(movement);
        return movement;
    }

    /// <summary>Mali fiş iptalinde dışarı çıkan nakit kasa hareketi olarak kaydedilir.
    /// Kind=FiscalCancelRefund: iade kararlarından (Kind=Manual) ayrı okunur.</summary>
    public CashMovement AddFiscalCancelRefundMovement(
        decimal amount, string reason, Guid orderId, OpContext ctx)
    {
        // Needs RefundPayment. The Type is always Out and orderId is stored as RefId.
        ctx.Require(Permission.RefundPayment);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var normalized = OptionalText(reason, 200)
            ?? throw new DomainException("reason_required");
        var movement = new CashMovement(Id, CashMovementType.Out, MoneyMath.Round(amount),
            normalized, ctx.UserId, ctx.UserName, ctx.Now, CashMovementKind.FiscalCancelRefund, orderId);
        _movements.Add(movement);
        return movement;
    }

    public CashMovement AddWithdrawal(decimal amount, string category, Guid? receivedByUserId, string? receivedByName, string? note, decimal? approvalLimit, OpContext ctx)
    {
        // The category is limited to 80 characters and the receiver to 60, and both are required.
        // The note is limited to 300 characters. The Reason text is assembled from both and cut to
        // 200 characters, and RefId stays null.
        ctx.Require(Permission.OpenShift);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var reason = RequireText(category, "reason_required", 80);
        var receiver = RequireText(receivedByName, "name_required", 60);
        var rounded = MoneyMath.Round(amount);
        // The limit is checked against the rounded amount. For example, with a limit of 500 an
        // amount of 600 needs an approver with ManageSettings, while exactly 500 passes.
        RequireLimitApproval(rounded, approvalLimit, ctx);

        var movement = new CashMovement(Id, CashMovementType.Out, rounded, Cut("Para çekme: " + reason + " · Alan: " + receiver),
            ctx.UserId, ctx.UserName, ctx.Now);
        movement.MarkWithdrawal(CashMovementPurpose.Withdrawal, reason, receivedByUserId, receiver, ctx.Approver, OptionalText(note, 300));
        _movements.Add(movement);
        return movement;
    }

    // Dönüş Kind.Manual olarak kaydedilir; orijinal çekime RefId ile bağlanır.
    public CashMovement AddWithdrawalReturn(decimal amount, CashMovement withdrawal, OpContext ctx)
    {
        // There is no limit check here. The movement comes back In, copies the original's detail
        // and receiver, uses Purpose WithdrawalReturn, and stores withdrawal.Id as RefId.
        ctx.Require(Permission.OpenShift);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var movement = new CashMovement(Id, CashMovementType.In, MoneyMath.Round(amount),
            Cut("Para çekme dönüşü · Alan: " + withdrawal.ReceivedByName), ctx.UserId, ctx.UserName, ctx.Now,
            CashMovementKind.Manual, withdrawal.Id);
        movement.MarkWithdrawal(CashMovementPurpose.WithdrawalReturn, withdrawal.PurposeDetail,
            withdrawal.ReceivedByUserId, withdrawal.ReceivedByName, ctx.Approver, null);
        _movements.Add(movement);
        return movement;
    }

    // Orijinal çekimin amaç bölümüyle birebir aynı — aradaki fark yalnız tutar.
    public CashMovement AddWithdrawalExtra(decimal amount, CashMovement withdrawal, decimal? approvalLimit, OpContext ctx)
    {
        // Uses Purpose Withdrawal like the original, so PurposeTotal(Withdrawal) adds both. For
        // example, 300 plus an extra 50 gives 350.
        ctx.Require(Permission.OpenShift);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var rounded = MoneyMath.Round(amount);
        RequireLimitApproval(rounded, approvalLimit, ctx);

        var movement = new CashMovement(Id, CashMovementType.Out, rounded,
            Cut("Para çekme ek: " + withdrawal.PurposeDetail + " · Alan: " + withdrawal.ReceivedByName),
            ctx.UserId, ctx.UserName, ctx.Now, CashMovementKind.Manual, withdrawal.Id);
        movement.MarkWithdrawal(CashMovementPurpose.Withdrawal, withdrawal.PurposeDetail,
            withdrawal.ReceivedByUserId, withdrawal.ReceivedByName, ctx.Approver, null);
        _movements.Add(movement);
        return movement;
    }

    public CashMovement AddOwnerDraw(decimal amount, OwnerAccount account, string? note, OpContext ctx)
    {
        // Needs OwnerCash through RequireOwnAndApproved, and the owner account must be active
        // before money leaves the drawer.
        ctx.RequireOwnAndApproved(Permission.OwnerCash);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        if (!account.IsActive)
        {
            throw new DomainException("owner_account_inactive");
        }

        var movement = new CashMovement(Id, CashMovementType.Out, MoneyMath.Round(amount),
            OwnerDrawReason, ctx.UserId, ctx.UserName, ctx.Now);
        movement.MarkOwnerDraw(CashMovementPurpose.OwnerDraw, account.Id, account.Name, OptionalText(note, 300), ctx.Approver);
        _movements.Add(movement);
        return movement;
    }

    public CashMovement AddOwnerDrawReversal(CashMovement original, OpContext ctx)
    {
        ctx.RequireOwnAndApproved(Permission.OwnerCash);
        EnsureOpen();
        // Only a movement whose Purpose is OwnerDraw can be reversed.
        if (original.Purpose != CashMovementPurpose.OwnerDraw)
        {
            throw new DomainException("cash_owner_draw_not_reversible");
        }

        // Blocks a second reversal by scanning this session's movements for one already pointing
        // at the original. It reuses the same error code as the check above.
        if (_movements.Any(m => m.Purpose == CashMovementPurpose.OwnerDrawReversal && m.ReversalOfMovementId == original.Id))
        {
            throw new DomainException("cash_owner_draw_not_reversible");
        }

        // The original amount is copied, so a reversal always returns the full draw.
        var movement = new CashMovement(Id, CashMovementType.In, original.Amount,
            OwnerDrawReversalReason, ctx.UserId, ctx.UserName, ctx.Now,
            CashMovementKind.Manual, original.Id);
        movement.MarkOwnerDraw(CashMovementPurpose.OwnerDrawReversal, original.OwnerAccountId,
            original.OwnerAccountName, null, ctx.Approver);
        // Sets ReversalOfMovementId, which the duplicate scan above reads. RefId also holds
        // original.Id.
        movement.MarkReversalOf(original.Id);
        _movements.Add(movement);
        return movement;
    }

    public CashMovement AddSupplierPayment(
        decimal amount, string supplierName, string? documentCode, Guid paymentId, decimal? approvalLimit, OpContext ctx)
    {
        // Needs StockManage, and paymentId becomes RefId.
        ctx.Require(Permission.StockManage);
        EnsureOpen();
        if (amount <= 0)
        {
            throw new DomainException("amount_invalid");
        }

        var rounded = MoneyMath.Round(amount);
        RequireLimitApproval(rounded, approvalLimit, ctx);

        // Reason kolonu 200'e sınırlı — tedarikçi adı ile belge kodu birlikte bunu
        // aşabileceği için metin Cut ile kısaltılır.
        var movement = new CashMovement(Id, CashMovementType.Out, rounded,
            Cut("Tedarikçi ödemesi: " + supplierName + (documentCode == null ? string.Empty : " · " + documentCode)),
            ctx.UserId, ctx.UserName, ctx.Now,
            CashMovementKind.Manual, paymentId);
        // Marked with Purpose Withdrawal, so supplier payments add into PurposeTotal(Withdrawal).
        // The supplier name is cut to 80 characters as PurposeDetail, the receiver stays null, and
        // documentCode is stored as Note.
        movement.MarkWithdrawal(CashMovementPurpose.Withdrawal,
            supplierName.Length <= 80 ? supplierName : supplierName[..80], null, null, ctx.Approver, documentCode);
        _movements.Add(movement);
        return movement;
    }

    public CashMovement AddSupplierPaymentReversal(
        decimal amount, string supplierName, string? documentCode, Guid originalMovementId, Guid reversalPaymentId, OpContext ctx)
    {
        // Comes back In with no Purpose set, so PurposeTotal ignores it. reversalPaymentId becomes
        // RefId and originalMovementId becomes ReversalOfMovementId.
        ctx.RequireOwnAndApproved(Permission.StockManage);
        EnsureOpen();

        var movement = new CashMovement(Id, CashMovementType.In, MoneyMath.Round(amount),
            Cut("Tedarikçi ödemesi geri alındı: " + supplierName + (documentCode == null ? string.Empty : " · " + documentCode)),
            ctx.UserId, ctx.UserName, ctx.Now,
            CashMovementKind.Manual, reversalPaymentId);
        movement.MarkReversalOf(originalMovementId);
        _movements.Add(movement);
        return movement;
    }

    // Limit tanımlı ve sıfırdan büyükse, limiti aşan tutar ayar yetkisi olan bir onaylayıcı ister.
    private static void RequireLimitApproval(decimal amount, decimal? limit, OpContext ctx)
    {
        // A null limit, or one at zero or below, disables the check. An amount equal to the limit
        // passes.
        if (limit is > 0 && amount > limit)
        {
            // A null Approver makes the comparison false and throws, just like an approver without
            // ManageSettings.
            if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
            {
                throw new DomainException("approval_required", PermissionNames.DisplayName(Permission.ManageSettings));
            }
        }
    }

    /// <summary>200 limitli Reason için kısaltma.</summary>
    private static string Cut(string text) => text.Length <= 200 ? text : text[..200];

    /// <summary>
    /// Sums amounts regardless of Type. Movements with a null Purpose are never counted.
    /// </summary>
    public decimal PurposeTotal(CashMovementPurpose purpose) => _movements.Where(m => m.Purpose == purpose).Sum(m => m.Amount);

    /// <summary>
    /// Loyalty money is split by direction. Both sums are also contained in MovementsIn and
    /// MovementsOut.
    /// </summary>
    public decimal LoyaltyTopUpIn => _movements
        .Where(m => m.Kind == CashMovementKind.LoyaltyTopUp && m.Type == CashMovementType.In)
        .Sum(m => m.Amount);
    public decimal LoyaltyTopUpOut => _movements
        .Where(m => m.Kind == CashMovementKind.LoyaltyTopUp && m.Type == CashMovementType.Out)
        .Sum(m => m.Amount);

    /// <summary>
    /// For example, opening 100 plus sales 500 plus in 50 minus out 120 gives 530.
    /// </summary>
    public decimal CalculateExpected(decimal cashSales) => OpeningCash + cashSales + MovementsIn - MovementsOut;

    public void Close(decimal cashSales, IReadOnlyList<CashCount> counts, decimal? countedTotal, string? note, OpContext ctx)
    {
        ctx.Require(Permission.CloseShift);
        EnsureOpen();

        decimal counted;
        // A non-empty counts list takes precedence, and countedTotal is then ignored.
        if (counts is { Count: > 0 })
        {
            // The whole list is validated before any line is added, so an invalid entry leaves
            // _countLines unchanged.
            if (counts.Any(c => c.Denomination <= 0 || c.Count < 0))
            {
                throw new DomainException("amount_invalid");
            }

            // Yalnız beyan edilen (count>0) denominasyonlar satır olarak kaydedilir.
            foreach (var c in counts.Where(c => c.Count > 0))
            {
                _countLines.Add(new CashCountLine(Id, MoneyMath.Round(c.Denomination), c.Count));
            }

            // The sum covers all counts, including zero-count entries that contribute nothing.
            counted = counts.Sum(c => c.Amount);
        }
        else if (countedTotal.HasValue && countedTotal.Value >= 0)
        {
            counted = MoneyMath.Round(countedTotal.Value);
        }
        else
        {
            throw new DomainException("amount_invalid");
        }

        // Cash sales are rounded before Expected is computed. For example, expected 530 and
        // counted 525 give a Difference of -5, where a negative value means a shortage.
        CashSalesTotal = MoneyMath.Round(cashSales);
        ExpectedCash = CalculateExpected(CashSalesTotal);
        CountedCash = counted;
        Difference = CountedCash - ExpectedCash;
        CloseNote = OptionalText(note, 500);
        // Status changes only after every value is set, so a throw above leaves the session open.
        // Afterwards EnsureOpen rejects any further movements.
        Status = CashSessionStatus.Closed;
        ClosedAt = ctx.Now;
        ClosedByUserId = ctx.UserId;
        ClosedByName = ctx.UserName;
    }

    /// <summary>
    /// Guard shared by every Add method and Close.
    /// </summary>
    private void EnsureOpen()
    {
        if (Status != CashSessionStatus.Open)
        {
            throw new DomainException("cash_session_closed");
        }
    }
}

/// <summary>
/// One drawer movement with its session id, Kind, Type, amount and Reason. Purpose, receiver,
/// approval and owner fields are filled only by the Mark methods after construction.
/// </summary>
public sealed class CashMovement : Entity
{
    private CashMovement()
    {
        Reason = string.Empty;
        UserName = string.Empty;
    }

    // CashRegisterSession tarafından üretilir — hareket oturum üzerinden açılır.
    internal CashMovement(
        Guid sessionId,
        CashMovementType type,
        decimal amount,
        string reason,
        Guid userId,
        string userName,
        DateTimeOffset now,
        CashMovementKind kind = CashMovementKind.Manual,
        Guid? refId = null)
    {
        // When not passed, Kind defaults to Manual and RefId to null.
        Kind = kind;
        RefId = refId;
        CashRegisterSessionId = sessionId;
        Type = type;
        Amount = amount;
        Reason = reason;
        UserId = userId;
        UserName = userName;
        CreatedAt = now;
    }

    public Guid CashRegisterSessionId { get; private set; }
    public CashMovementKind Kind { get; private set; }
    public Guid? RefId { get; private set; }
    public CashMovementType Type { get; private set; }
    public decimal Amount { get; private set; }
    public string Reason { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    // Yapılandırılmış amaç — null Purpose, amacı işaretlenmemiş (Reason metniyle
    // okunan) hareketleri temsil eder.
    public CashMovementPurpose? Purpose { get; private set; }
    public string? PurposeDetail { get; private set; }
    public Guid? ReceivedByUserId { get; private set; }
    public string? ReceivedByName { get; private set; }

    // Denetim izi.
    public Guid? ApprovedByUserId { get; private set; }
    public string? ApprovedByName { get; private set; }
    public string? Note { get; private set; }

    public Guid? OwnerAccountId { get; private set; }
    public string? OwnerAccountName { get; private set; }
    public Guid? ReversalOfMovementId { get; private set; }

    /// <summary>
    /// A null approver leaves both approval fields null. The call overwrites Note with the given
    /// value.
    /// </summary>
    internal void MarkWithdrawal(CashMovementPurpose purpose, string? detail, Guid? receivedById, string? receivedByName, Approver? approver, string? note)
    {
        Purpose = purpose;
        PurposeDetail = detail;
        ReceivedByUserId = receivedById;
        ReceivedByName = receivedByName;
        ApprovedByUserId = approver?.UserId;
        ApprovedByName = approver?.UserName;
        Note = note;
    }

    internal void MarkReversalOf(Guid movementId) => ReversalOfMovementId = movementId;

    /// <summary>
    /// Unlike MarkWithdrawal, this reads approver.UserId directly, so it expects a non-null
    /// approver. Both callers pass ctx.Approver after RequireOwnAndApproved.
    /// </summary>
    internal void MarkOwnerDraw(CashMovementPurpose purpose, Guid? accountId, string? accountName, string? note, Approver approver)
    {
        Purpose = purpose;
        OwnerAccountId = accountId;
        OwnerAccountName = accountName;
        Note = note;
        ApprovedByUserId = approver.UserId;
        ApprovedByName = approver.UserName;
    }
}

/// <summary>
/// One row per declared denomination. Amount is computed and rounded on read, for example 20 × 15 =
/// 300.
/// </summary>
public sealed class CashCountLine : Entity
{
    private CashCountLine() { }

    internal CashCountLine(Guid sessionId, decimal denomination, int count)
    {
        CashRegisterSessionId = sessionId;
        Denomination = denomination;
        Count = count;
    }

    public Guid CashRegisterSessionId { get; private set; }
    public decimal Denomination { get; private set; }
    public int Count { get; private set; }
    public decimal Amount => MoneyMath.Round(Denomination * Count);
}
