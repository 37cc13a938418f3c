using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Sync;
using Galvotec.Pos.Contracts.Loyalty;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi {
  private sealed partial class LoyaltyChargeClosure {
    internal LoyaltyChargeResponse Charge() {
      this.owner.GetUser(Permission.OrderCreate);
      this.owner.B(LicensedModule.Loyalty);
      DemoOrder order = this.owner.GetOrder(this.orderId);
      Guid attemptId = this.r.AttemptId ?? Guid.NewGuid();
      // A retried attempt id that already reached a non-pending status returns that earlier result
      // unchanged, so a repeated request never charges twice; a still-pending one falls through
      // and is retried.
      if (this.owner._loyaltyTransactionByAttempt.TryGetValue(attemptId, out Guid existingTxId) && this.owner._loyaltyTransactions[existingTxId] is {Status: not LoyaltyTransactionStatus.Pending} prior)
        return new LoyaltyChargeResponse(prior, this.owner.ToDto(order));
      this.owner.a(order);
      if (this.owner._settings.RequireOpenCashSessionForPayment)
        this.owner.EnsureOpenSession();
      if (this.owner._settings.RequireOpenCashSessionForPayment && this.owner._activeCashSession is not {Status: CashSessionStatus.Open})
        throw DemoPosApi.Err("CASH_SESSION_REQUIRED", "Kasa musi byc otwarta przed obsluga platnosci.", HttpStatusCode.UnprocessableEntity);
      decimal balance = this.owner.Calc(order).Balance;

      // A missing amount charges the full remaining balance; an explicit amount must be above 0
      // and at most that balance.
      decimal amount = this.r.Amount ?? balance;
      if (amount <= 0 || amount > balance)
        throw DemoPosApi.Err("LOYALTY_AMOUNT_INVALID", "Kwota musi byc dodatnia i nie wyzsza od pozostalej.", HttpStatusCode.UnprocessableEntity);
      DateTimeOffset now = DateTimeOffset.Now;
      if (!this.owner._loyaltyTransactionByAttempt.TryGetValue(attemptId, out Guid txId)) {
        txId = Guid.NewGuid();
        this.owner._loyaltyTransactionByAttempt[attemptId] = txId;
        this.owner._loyaltyTransactions[txId] = new LoyaltyTransactionDto(txId, order.Id, LoyaltyTransactionKind.Charge, LoyaltyTransactionStatus.Pending, amount, null, null, 0, 0, null, null, null, now, now, 0);
      }
      // The outage check runs after the pending transaction is stored, so a failed call leaves a
      // pending record under the same attempt id that a retry reuses. Each simulated outage
      // consumes one from LoyaltyOfflineCount; with the count at 0, LoyaltyOnline alone decides.
      if (this.owner.LoyaltyOfflineCount > 0 || !this.owner.LoyaltyOnline) {
        if (this.owner.LoyaltyOfflineCount > 0)
          this.owner.LoyaltyOfflineCount--;
        throw DemoPosApi.Err("LOYALTY_UNAVAILABLE", "Chmura programu lojalnosciowego jest niedostepna. Sprobuj ponownie lub wykonaj platnosc ze srodka standardowego.", HttpStatusCode.ServiceUnavailable);
      }
      // Counted only once the cloud is reachable, so simulated outages are not counted as cloud
      // calls.
      this.owner.LoyaltyCloudCalls++;
      (string memberName, _, decimal points) = DemoPosApi.LoyaltyMember(this.r.QrToken);
      if (this.r.QrToken.Contains("BACKEND-ONLY", StringComparison.OrdinalIgnoreCase))
        this.owner._pendingRewards.Add(txId);
      // An expired code marks the transaction rejected before throwing, so a retry with the same
      // attempt id returns the rejection instead of charging again.
      if (this.r.QrToken.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase)) {
        this.owner._loyaltyTransactions[txId] = this.owner._loyaltyTransactions[txId] with
        {
          Status = LoyaltyTransactionStatus.Rejected,
          ErrorCode = "QR_EXPIRED",
          UpdatedAt = now
        };
        throw DemoPosApi.Err("LOYALTY_QR_EXPIRED", "Kod Klubu wygasl. Poproś klienta o odswiezenie kodu.", HttpStatusCode.UnprocessableEntity);
      }
      // Points are compared with the money amount one to one; a balance of 30 points cannot cover
      // an amount of 40.
      if (points < amount) {
        this.owner._loyaltyTransactions[txId] = this.owner._loyaltyTransactions[txId] with
        {
          Status = LoyaltyTransactionStatus.Rejected,
          ErrorCode = "INSUFFICIENT_POINTS",
          UpdatedAt = now
        };
        throw DemoPosApi.Err("LOYALTY_INSUFFICIENT", "Brak wystarczajacej liczby punktow." + Money.Format(points, "pkt"), HttpStatusCode.UnprocessableEntity);
      }
      Guid cloudTransactionId = Guid.NewGuid();
      // A code containing NO-RETURN leaves the charge waiting for customer approval for 90
      // seconds; the response carries the PENDING_CLOUD record and the order is not yet paid.
      if (this.r.QrToken.Contains("NO-RETURN", StringComparison.OrdinalIgnoreCase)) {
        LoyaltyTransactionDto pendingCloud = this.owner._loyaltyTransactions[txId] with
        {
          Status = LoyaltyTransactionStatus.Pending,
          CloudTransactionId = cloudTransactionId,
          MemberDisplayName = memberName,
          ApprovalExpiresAt = now.AddSeconds(90),
          UpdatedAt = now
        };
        this.owner._loyaltyTransactions[txId] = pendingCloud;
        this.owner._realtime?.Publish(new LoyaltyTransactionEvent(txId, order.Id, LoyaltyTransactionKind.Charge, pendingCloud.Status, amount, null, null, now));
        // The approval task is started without awaiting it; with a zero delay nothing completes
        // the pending charge here.
        if (this.owner.LoyaltyApprovalDelay > TimeSpan.Zero)
          _ = this.owner.A(txId, this.r.CloseWhenPaid);
        return new LoyaltyChargeResponse(pendingCloud, this.owner.ToDto(order));
      }
      // With asynchronous fiscal jobs, a charge that covers the whole balance is settled without
      // closing the order and a receipt job is queued for the new payment instead.
      if (this.owner.AsyncFiscalJobs && this.r.CloseWhenPaid && amount >= balance) {
        LoyaltyTransactionDto paidCloud = this.owner.A(txId, memberName, false);
        DemoPosApi.DemoFiscalJob job = this.owner.A(
          order,
          FiscalJobKind.Payment,
          paidCloud.PaymentId is
          {} paymentId ? order.Payments.FirstOrDefault(p => p.Id == paymentId) : null,
          null);
        return new LoyaltyChargeResponse(paidCloud, this.owner.ToDto(order), job.ToDto());
      }
      return new LoyaltyChargeResponse(
          this.owner.A(txId, memberName, this.r.CloseWhenPaid),
          this.owner.ToDto(order));
    }
  }

  private sealed class ProductImageUpload {
    public DemoPosApi owner;
    public Guid productId;
    public ProductImageUploadRequest r;
    internal ProductDto Upload() {
      this.owner.GetUser(Permission.ManageMenu);
      ProductDto product = this.owner._products.GetValueOrDefault(this.productId) ??
          throw DemoPosApi.Err("PRODUCT_NOT_FOUND", "Nie znaleziono pozycji.", HttpStatusCode.NotFound);
      byte[] bytes;
      try {
        bytes = Convert.FromBase64String(this.r.Base64);
      } catch (FormatException) {
        throw DemoPosApi.Err("IMAGE_INVALID", "Nieprawidlowy obraz.", HttpStatusCode.BadRequest);
      }
      // Limit is 65536 decoded bytes, checked after Base64 decoding, so the encoded text may be
      // about a third longer.
      if (bytes.Length > 65536)
        throw DemoPosApi.Err("IMAGE_INVALID", "Obraz może mieć maksymalnie 64 KB.", HttpStatusCode.RequestEntityTooLarge);
      this.owner._productImages[this.productId] = bytes;
      ProductDto updated = product with
      {
        ImageUrl = $"/menu/products/{this.productId}/image?v={DateTimeOffset.Now.ToUnixTimeSeconds()}"
      };
      this.owner._products[this.productId] = updated;
      this.owner.BumpMenuVersion();
      return updated;
    }
  }

  private sealed class ProductRecipeFilter {
    public Guid productId;
    /// <summary>
    /// Only the product's base recipe matches; portion-specific recipes have a portion id set.
    /// </summary>
    internal bool Matches(RecipeState x) => x.ProductId == this.productId && !x.PortionId.HasValue;
  }

  private sealed class RecipeCandidateFilter {
    public HashSet<Guid> resale;
    public HashSet<Guid> recipe;
    public DemoPosApi owner;
    internal bool IsNotResale(Guid id) => !this.resale.Contains(id);
    /// <summary>
    /// A product needs a recipe only if it still exists, is not a resale item and has no recipe
    /// yet.
    /// </summary>
    internal bool NeedsRecipe(Guid id) => this.owner._products.ContainsKey(id) && !this.resale.Contains(id) && !this.recipe.Contains(id);
  }

  private sealed class RecipeLineMapper {
    public DemoPosApi owner;
    public RecipeState r;
    internal RecipeLineDto MapLine(RecipeLineRequest l) {
      DemoStockItem? item = this.owner._stockItems.GetValueOrDefault(l.StockItemId);
      if (item is null)
        return new RecipeLineDto(l.StockItemId, "?", l.Quantity, l.Unit, l.ConversionId, "?", l.WastePercent, 0, StockUnit.Piece, 0);
      (decimal factor, string unitLabel) = this.owner.ResolveUnit(item, l.Unit, l.ConversionId);
      // Quantity is converted to the item's base unit before waste is added; the cost is that
      // gross quantity times the item's unit cost.
      decimal gross = RecipeMath.Gross(l.Quantity * factor, l.WastePercent);
      return new RecipeLineDto(item.Id, item.Name, l.Quantity, l.Unit, l.ConversionId, unitLabel, l.WastePercent, gross, item.BaseUnit, DemoPosApi.A(gross * item.AverageCost));
    }
    internal bool IsBaseRecipe(RecipeState x) => x.ProductId == this.r.ProductId && !x.PortionId.HasValue;
    internal bool IsRecipePortion(PortionDto p) => p.Id == this.r.PortionId;
  }

  private sealed partial class RecipeListClosure {
    public DemoPosApi owner;
    public Guid? productId;
    internal IReadOnlyList<RecipeDto> ListRecipes() {
      this.owner.GetUser(Permission.StockView);
      return this.owner._recipes.Values
          .Where(this.acoe)
          .Select<RecipeState, RecipeDto>(this.owner.A)
          .OrderBy(DemoPosApi.elo.zau.aamn, StringComparer.CurrentCulture)
          .ThenBy(DemoPosApi.elo.zau.aamo)
          .ToList();
    }
  }

  private sealed class ModifierMatch {
    public Guid modifierId;
    internal bool Matches(ModifierDto m) => m.Id == this.modifierId;
  }

  private sealed class SupplierPaymentRecording {
    public DemoPosApi owner;
    public IdempotencyToken idem;
    public SupplierPaymentRequest r;
    public string? approvalPin;
    internal SupplierPaymentDto Run() => this.owner.ApplyIdempotent<SupplierPaymentDto>(this.idem, "Udzielono zaliczki dostawcowi.", this.Record);
    internal SupplierPaymentDto Record() {
      this.owner.GetUser(Permission.StockManage);
      if (this.r.Amount <= 0) throw DemoPosApi.Err("AMOUNT_INVALID", "Kwota zaliczki musi być dodatnia.", HttpStatusCode.UnprocessableEntity);
      Guid? supplierId = this.r.SupplierId;
      string? supplier = null;
      string? number = null;
      if (this.r.DocumentId is { } docId) {
        DemoStockDocument document = this.owner.e(docId);
        // The advance may not exceed the invoice gross minus advances already recorded against it;
        // gross 1000 with 600 paid allows at most 400.
        if (this.r.Amount > this.owner.A(document).GrossTotal - this.owner._supplierPayments.Where(p => p.DocumentId == docId).Sum(p => p.Amount)) throw DemoPosApi.A("AMOUNT_INVALID", "Kwota zaliczki przekracza brutto faktury.", HttpStatusCode.UnprocessableEntity);
        supplierId = document.SupplierId;
        supplier = document.SupplierName;
        number = document.Code;
      } else if (supplierId is null) throw DemoPosApi.Err("IMAGE_INVALID", "Wybierz fakturę zakupu albo zamówienie.", HttpStatusCode.UnprocessableEntity);
      // A known supplier's current name overrides the name copied from the document.
      if (supplierId is { } id && this.owner._suppliers.TryGetValue(id, out (SupplierDto Supplier, string) item)) supplier = item.Supplier.Name;
      supplier ??= "Dostawca";

      Guid paymentId = Guid.NewGuid();
      Guid? cashMovementId = null;
      if (this.r.Method == SupplierPaymentMethod.Cash) {
        if (this.owner._activeCashSession is not {Status: CashSessionStatus.Open}) throw DemoPosApi.Err("CASH_SESSION_REQUIRED", "Najpierw otwórz kasę.", HttpStatusCode.UnprocessableEntity);
        // Cash advances above a positive limit need DANGER_WRITE approval via PIN; a limit of 0 or
        // none turns the check off.
        if (this.owner._withdrawalApprovalLimit is > 0 and var limit && this.r.Amount > limit) this.owner.GetUser(Permission.ManageSettings, this.approvalPin, true);
        cashMovementId = Guid.NewGuid();
        // The outgoing cash movement carries the payment id, linking drawer cash to this advance.
        this.owner._activeCashSession.Movements.Add(new CashMovementDto(cashMovementId.Value, CashMovementType.Out, this.r.Amount, "Zaliczka dostawcy: " + supplier + (number is null ? "" : " " + number), this.owner.i().Name, DateTimeOffset.Now, CashMovementPurpose.Withdrawal, null, null, paymentId, null, number));
      }
      SupplierPaymentDto payment = new(paymentId, supplierId, supplier, this.r.DocumentId, number, this.r.Amount, this.r.Method, DateTimeOffset.Now, this.owner.i().Name, cashMovementId, null, null);
      this.owner._supplierPayments.Add(payment);
      this.owner._supplierPaymentDayById[paymentId] = this.owner._today;
      // The remainder is computed after the payment is added, so it already includes this advance.
      decimal? documentRemaining = this.r.DocumentId is { } remainingId
          ? this.owner.A(this.owner.e(remainingId)).GrossTotal - this.owner._supplierPayments.Where(p => p.DocumentId == remainingId).Sum(p => p.Amount)
          : null;
      payment = payment with { DocumentRemaining = documentRemaining };
      payment.SupplierRemaining = supplierId is null ? null : this.owner.r().FirstOrDefault(b => b.SupplierId == supplierId)?.Remaining;
      return payment;
    }
  }

  private sealed partial class SupplierPaymentReversalClosure {
    public DemoPosApi owner;
    public string? approvalPin;
    public Guid paymentId;
  }
}
