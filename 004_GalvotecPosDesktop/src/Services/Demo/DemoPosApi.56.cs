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
using eku = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.RecipeState;
using ekq = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockItem;
using ekt = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocument;
using ell = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi {
  private sealed partial class faa {
    internal LoyaltyChargeResponse Charge() {
      this.acju.A(Permission.OrderCreate);
      this.acju.B(LicensedModule.Loyalty);
      ell order = this.acju.a(this.orderId);
      Guid attemptId = this.r.AttemptId ?? Guid.NewGuid();
      // A retried attempt id that already reached a non-pending status returns that earlier result
      // unchanged, so a repeated request never charges twice; a still-pending one falls through
      // and is retried.
      if (this.acju.ynf.TryGetValue(attemptId, out Guid existingTxId) && this.acju.yne[existingTxId] is {Status: not LoyaltyTransactionStatus.Pending} prior)
        return new LoyaltyChargeResponse(prior, this.acju.c(order));
      this.acju.a(order);
      if (this.acju.yrp.RequireOpenCashSessionForPayment)
        this.acju.b();
      if (this.acju.yrp.RequireOpenCashSessionForPayment && this.acju.yhw is not {zag: CashSessionStatus.Open})
        throw DemoPosApi.A("CASH_SESSION_REQUIRED", "Kasa musi byc otwarta przed obsluga platnosci.", HttpStatusCode.UnprocessableEntity);
      decimal balance = this.acju.b(order).Balance;

      // A missing amount charges the full remaining balance; an explicit amount must be above 0
      // and at most that balance.
      decimal amount = this.r.Amount ?? balance;
      if (amount <= 0 || amount > balance)
        throw DemoPosApi.A("LOYALTY_AMOUNT_INVALID", "Kwota musi byc dodatnia i nie wyzsza od pozostalej.", HttpStatusCode.UnprocessableEntity);
      DateTimeOffset now = DateTimeOffset.Now;
      if (!this.acju.ynf.TryGetValue(attemptId, out Guid txId)) {
        txId = Guid.NewGuid();
        this.acju.ynf[attemptId] = txId;
        this.acju.yne[txId] = new LoyaltyTransactionDto(txId, order.A, LoyaltyTransactionKind.Charge, LoyaltyTransactionStatus.Pending, amount, null, null, 0, 0, null, null, null, now, now, 0);
      }
      // The outage check runs after the pending transaction is stored, so a failed call leaves a
      // pending record under the same attempt id that a retry reuses. Each simulated outage
      // consumes one from LoyaltyOfflineCount; with the count at 0, LoyaltyOnline alone decides.
      if (this.acju.LoyaltyOfflineCount > 0 || !this.acju.LoyaltyOnline) {
        if (this.acju.LoyaltyOfflineCount > 0)
          this.acju.LoyaltyOfflineCount--;
        throw DemoPosApi.A("LOYALTY_UNAVAILABLE", "Chmura programu lojalnosciowego jest niedostepna. Sprobuj ponownie lub wykonaj platnosc ze srodka standardowego.", HttpStatusCode.ServiceUnavailable);
      }
      // Counted only once the cloud is reachable, so simulated outages are not counted as cloud
      // calls.
      this.acju.LoyaltyCloudCalls++;
      (string memberName, _, decimal points) = DemoPosApi.B(this.r.QrToken);
      if (this.r.QrToken.Contains("BACKEND-ONLY", StringComparison.OrdinalIgnoreCase))
        this.acju.yng.Add(txId);
      // An expired code marks the transaction rejected before throwing, so a retry with the same
      // attempt id returns the rejection instead of charging again.
      if (this.r.QrToken.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase)) {
        this.acju.yne[txId] = this.acju.yne[txId] with
        {
          Status = LoyaltyTransactionStatus.Rejected,
          ErrorCode = "QR_EXPIRED",
          UpdatedAt = now
        };
        throw DemoPosApi.A("LOYALTY_QR_EXPIRED", "Kod Klubu wygasl. Poproś klienta o odswiezenie kodu.", HttpStatusCode.UnprocessableEntity);
      }
      // Points are compared with the money amount one to one; a balance of 30 points cannot cover
      // an amount of 40.
      if (points < amount) {
        this.acju.yne[txId] = this.acju.yne[txId] with
        {
          Status = LoyaltyTransactionStatus.Rejected,
          ErrorCode = "INSUFFICIENT_POINTS",
          UpdatedAt = now
        };
        throw DemoPosApi.A("LOYALTY_INSUFFICIENT", "Brak wystarczajacej liczby punktow." + Money.Format(points, "pkt"), HttpStatusCode.UnprocessableEntity);
      }
      Guid cloudTransactionId = Guid.NewGuid();
      // A code containing NO-RETURN leaves the charge waiting for customer approval for 90
      // seconds; the response carries the PENDING_CLOUD record and the order is not yet paid.
      if (this.r.QrToken.Contains("NO-RETURN", StringComparison.OrdinalIgnoreCase)) {
        LoyaltyTransactionDto pendingCloud = this.acju.yne[txId] with
        {
          Status = LoyaltyTransactionStatus.Pending,
          CloudTransactionId = cloudTransactionId,
          MemberDisplayName = memberName,
          ApprovalExpiresAt = now.AddSeconds(90),
          UpdatedAt = now
        };
        this.acju.yne[txId] = pendingCloud;
        this.acju.ykk?.A(new LoyaltyTransactionEvent(txId, order.A, LoyaltyTransactionKind.Charge, pendingCloud.Status, amount, null, null, now));
        // The approval task is started without awaiting it; with a zero delay nothing completes
        // the pending charge here.
        if (this.acju.LoyaltyApprovalDelay > TimeSpan.Zero)
          _ = this.acju.A(txId, this.r.CloseWhenPaid);
        return new LoyaltyChargeResponse(pendingCloud, this.acju.c(order));
      }
      // With asynchronous fiscal jobs, a charge that covers the whole balance is settled without
      // closing the order and a receipt job is queued for the new payment instead.
      if (this.acju.AsyncFiscalJobs && this.r.CloseWhenPaid && amount >= balance) {
        LoyaltyTransactionDto paidCloud = this.acju.A(txId, memberName, false);
        DemoPosApi.elf job = this.acju.A(
          order,
          FiscalJobKind.Payment,
          paidCloud.PaymentId is
          {} paymentId ? order.yzw.FirstOrDefault(p => p.Id == paymentId) : null,
          null);
        return new LoyaltyChargeResponse(paidCloud, this.acju.c(order), job.A());
      }
      return new LoyaltyChargeResponse(
          this.acju.A(txId, memberName, this.r.CloseWhenPaid),
          this.acju.c(order));
    }
  }

  private sealed class ProductImageUpload {
    public DemoPosApi owner;
    public Guid productId;
    public ProductImageUploadRequest r;
    internal ProductDto Upload() {
      this.owner.A(Permission.ManageMenu);
      ProductDto product = this.owner.yrg.GetValueOrDefault(this.productId) ??
          throw DemoPosApi.A("PRODUCT_NOT_FOUND", "Nie znaleziono pozycji.", HttpStatusCode.NotFound);
      byte[] bytes;
      try {
        bytes = Convert.FromBase64String(this.r.Base64);
      } catch (FormatException) {
        throw DemoPosApi.A("IMAGE_INVALID", "Nieprawidlowy obraz.", HttpStatusCode.BadRequest);
      }
      // Limit is 65536 decoded bytes, checked after Base64 decoding, so the encoded text may be
      // about a third longer.
      if (bytes.Length > 65536)
        throw DemoPosApi.A("IMAGE_INVALID", "Obraz może mieć maksymalnie 64 KB.", HttpStatusCode.RequestEntityTooLarge);
      this.owner.yni[this.productId] = bytes;
      ProductDto updated = product with
      {
        ImageUrl = $"/menu/products/{this.productId}/image?v={DateTimeOffset.Now.ToUnixTimeSeconds()}"
      };
      this.owner.yrg[this.productId] = updated;
      this.owner.j();
      return updated;
    }
  }

  private sealed class ProductRecipeFilter {
    public Guid productId;
    /// <summary>
    /// Only the product's base recipe matches; portion-specific recipes have a portion id set.
    /// </summary>
    internal bool Matches(eku x) => x.a == this.productId && !x.yvd.HasValue;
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
    internal bool NeedsRecipe(Guid id) => this.owner.yrg.ContainsKey(id) && !this.resale.Contains(id) && !this.recipe.Contains(id);
  }

  private sealed class RecipeLineMapper {
    public DemoPosApi owner;
    public eku r;
    internal RecipeLineDto MapLine(RecipeLineRequest l) {
      ekq? item = this.owner.ynj.GetValueOrDefault(l.StockItemId);
      if (item is null)
        return new RecipeLineDto(l.StockItemId, "?", l.Quantity, l.Unit, l.ConversionId, "?", l.WastePercent, 0, StockUnit.Piece, 0);
      (decimal factor, string unitLabel) = this.owner.A(item, l.Unit, l.ConversionId);
      // Quantity is converted to the item's base unit before waste is added; the cost is that
      // gross quantity times the item's unit cost.
      decimal gross = RecipeMath.Gross(l.Quantity * factor, l.WastePercent);
      return new RecipeLineDto(item.A, item.ytf, l.Quantity, l.Unit, l.ConversionId, unitLabel, l.WastePercent, gross, item.yth, DemoPosApi.A(gross * item.ytl));
    }
    internal bool IsBaseRecipe(eku x) => x.a == this.r.a && !x.yvd.HasValue;
    internal bool IsRecipePortion(PortionDto p) => p.Id == this.r.yvd;
  }

  private sealed partial class fbv {
    public DemoPosApi owner;
    public Guid? productId;
    internal IReadOnlyList<RecipeDto> ListRecipes() {
      this.owner.A(Permission.StockView);
      return this.owner.yno.Values
          .Where(this.acoe)
          .Select<eku, RecipeDto>(this.owner.A)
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
    internal SupplierPaymentDto Run() => this.owner.A<SupplierPaymentDto>(this.idem, "Udzielono zaliczki dostawcowi.", this.Record);
    internal SupplierPaymentDto Record() {
      this.owner.A(Permission.StockManage);
      if (this.r.Amount <= 0) throw DemoPosApi.A("AMOUNT_INVALID", "Kwota zaliczki musi być dodatnia.", HttpStatusCode.UnprocessableEntity);
      Guid? supplierId = this.r.SupplierId;
      string? supplier = null;
      string? number = null;
      if (this.r.DocumentId is { } docId) {
        ekt document = this.owner.e(docId);
        // The advance may not exceed the invoice gross minus advances already recorded against it;
        // gross 1000 with 600 paid allows at most 400.
        if (this.r.Amount > this.owner.A(document).GrossTotal - this.owner.ynw.Where(p => p.DocumentId == docId).Sum(p => p.Amount)) throw DemoPosApi.A("AMOUNT_INVALID", "Kwota zaliczki przekracza brutto faktury.", HttpStatusCode.UnprocessableEntity);
        supplierId = document.yuv;
        supplier = document.yuw;
        number = document.Code;
      } else if (supplierId is null) throw DemoPosApi.A("IMAGE_INVALID", "Wybierz fakturę zakupu albo zamówienie.", HttpStatusCode.UnprocessableEntity);
      // A known supplier's current name overrides the name copied from the document.
      if (supplierId is { } id && this.owner.ynl.TryGetValue(id, out (SupplierDto Supplier, string) item)) supplier = item.Supplier.Name;
      supplier ??= "Dostawca";

      Guid paymentId = Guid.NewGuid();
      Guid? cashMovementId = null;
      if (this.r.Method == SupplierPaymentMethod.Cash) {
        if (this.owner.yhw is not {zag: CashSessionStatus.Open}) throw DemoPosApi.A("CASH_SESSION_REQUIRED", "Najpierw otwórz kasę.", HttpStatusCode.UnprocessableEntity);
        // Cash advances above a positive limit need DANGER_WRITE approval via PIN; a limit of 0 or
        // none turns the check off.
        if (this.owner.yit is > 0 and var limit && this.r.Amount > limit) this.owner.A(Permission.ManageSettings, this.approvalPin, true);
        cashMovementId = Guid.NewGuid();
        // The outgoing cash movement carries the payment id, linking drawer cash to this advance.
        this.owner.yhw.zal.Add(new CashMovementDto(cashMovementId.Value, CashMovementType.Out, this.r.Amount, "Zaliczka dostawcy: " + supplier + (number is null ? "" : " " + number), this.owner.i().yyb, DateTimeOffset.Now, CashMovementPurpose.Withdrawal, null, null, paymentId, null, number));
      }
      SupplierPaymentDto payment = new(paymentId, supplierId, supplier, this.r.DocumentId, number, this.r.Amount, this.r.Method, DateTimeOffset.Now, this.owner.i().yyb, cashMovementId, null, null);
      this.owner.ynw.Add(payment);
      this.owner.ynx[paymentId] = this.owner.ykq;
      // The remainder is computed after the payment is added, so it already includes this advance.
      decimal? documentRemaining = this.r.DocumentId is { } remainingId
          ? this.owner.A(this.owner.e(remainingId)).GrossTotal - this.owner.ynw.Where(p => p.DocumentId == remainingId).Sum(p => p.Amount)
          : null;
      payment = payment with { DocumentRemaining = documentRemaining };
      payment.SupplierRemaining = supplierId is null ? null : this.owner.r().FirstOrDefault(b => b.SupplierId == supplierId)?.Remaining;
      return payment;
    }
  }

  private sealed partial class fdb {
    public DemoPosApi owner;
    public string? approvalPin;
    public Guid paymentId;
  }
}
