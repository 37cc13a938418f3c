using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// More names of one job (see DemoPosApi.Joins.cs), for pieces .30 to .58: each forwards to the
// piece that does the job, named beside it.
public sealed partial class DemoPosApi
{
    // ---------- orders and payments: DemoPosApi.10.cs, .14.cs, .28.cs, DepositTransfer ----------
    private CalcResult Depozito(DemoOrder o) => Calc(o);                                   // DemoPosApi.28.cs
    private decimal LinesSum(DemoOrder o, IEnumerable<LineSelectionDto> lines) => ProRataForLines(o, lines); // DemoPosApi.28.cs
    private (Guid PreOrderId, PreOrderDepositDto Deposit, decimal Pending)? OrderDepo(DemoOrder o) => FirstDepositReservation(o);
    private static void Document(DemoOrder o, FiscalDocumentRequest r) => ApplyFiscalDocument(o, r); // DemoPosApi.14.cs
    /// <summary>Closes a paid order and issues its receipt (CloseOrder in DemoPosApi.14.cs).</summary>
    private void Bildir(DemoOrder o, string? receiptNo) => CloseOrder(o, receiptNo);
    private void a(DemoOrder o, string? receiptNo) => CloseOrder(o, receiptNo);
    /// <summary>Payments and bills are taken by a signed-in user only.</summary>
    private DemoUser CardPilotState() => CurrentUser();
    private void EnsureOpenSession() => CurrentUser();

    // ---------- reservations and pre-orders: DemoPosApi.43.cs, .44.cs ----------
    private Dictionary<Guid, ReservationState> _stanyRezerwacji => yqz;
    private Dictionary<Guid, DemoTable> _stoliki => yrj;
    private Dictionary<Guid, ReservationPreOrderDto> _preOrdery => ypl;
    private DateOnly _serwerDzis => ykq;
    private Task<T> Wykonaj<T>(Func<T> work) => Run(work);
    private DemoUser? WymagajUprawnienia(Permission permission, string? approvalPin, bool requiresApproval)
        => GetUser(permission, approvalPin, requiresApproval);                            // DemoPosApi.10.cs
    private DemoUser BiezacyUzytkownik() => CurrentUser();
    private ReservationDto ToReservationDto(ReservationState r) => DoDto(r);                 // DemoPosApi.43.cs
    private ReservationState? ActiveReservationOnTable(Guid tableId) => AktywnaRezerwacjaStolika(tableId); // DemoPosApi.43.cs
    private bool HasOpenPreOrder(ReservationState r) => CzekaNaPrzeniesienie(ypl.GetValueOrDefault(r.Id)); // DemoPosApi.43.cs
    private static bool IsTransferable(ReservationPreOrderDto? p) => CzekaNaPrzeniesienie(p);
    private static bool IsUntransferred(ReservationPreOrderDto? p) => CzekaNaPrzeniesienie(p);
    private IReadOnlyList<UntransferredPreOrderDto> DoNieprzeniesionych(IEnumerable<ReservationState> r) => ToPendingPreOrders(r); // DemoPosApi.44.cs
    private void MasaGuncellendi(Guid tableId) => RaiseTableChanged(tableId);              // DemoPosApi.10.cs

    // ---------- fiscal jobs and imports: DemoPosApi.14.cs, .43.cs ----------
    private (string? error, string? message) A(PaymentType type) => SimulateFiscalScenario(type); // DemoPosApi.14.cs
    private (ImportPreviewDto Podglad, List<Action> Zastosuj) A(ImportKind kind, ImportFileRequest file) => Analizuj(kind, file); // DemoPosApi.43.cs

    // ---------- fiscal cancellations and returns: DemoPosApi.31.cs, .32.cs, .42.cs, .50.cs ----------
    private DemoUser CurrentStaff() => CurrentUser();
    /// <summary>The reasons a cancellation needs the owner's approval (GetCancelApprovalReasons in DemoPosApi.32.cs).</summary>
    private List<string> PendingCustomerReversals(DemoOrder order, DemoUser cashier) => GetCancelApprovalReasons(order, cashier);
    /// <summary>A payment in flight is the order's queued fiscal job; aborting it expires the job (DemoPosApi.42.cs).</summary>
    private bool TryAbortFiscalPayment(Guid orderId) => ExpireFiscalJob(orderId);
    private static void SetFiscalSaleKey(DemoOrder order, string? saleKey) => order.FiscalSaleKey = saleKey;
    private static string h(string? text) => NormalizeToken(text);                        // DemoPosApi.50.cs
    private static decimal A(PaymentType type, ref fij state) => PaidBy(type, state.o);   // DemoPosApi.50.cs

    // ---------- returns, PIN recovery and pre-orders: DemoPosApi.32.cs, .33.cs ----------
    /// <summary>
    /// The three-argument check of .30 and .33: the flag asks for a manager's approval (the PIN is
    /// checked and the approver returned), as GetUser in DemoPosApi.10.cs does.
    /// </summary>
    private DemoUser? Authorize(Permission permission, string? approvalPin, bool countForErrors)
        => GetUser(permission, approvalPin, countForErrors);
    private List<ReturnableLineDto> ReturnableLines(DemoOrder order) => GetReturnableLines(order); // DemoPosApi.32.cs
    private Dictionary<Guid, ReservationState> _reservations => yqz;
    /// <summary>Users who may sign in (and be picked for a PIN recovery) are the active ones.</summary>
    private static bool ActiveLogin(DemoUser u) => u.IsActive;

    // ---------- product bulk changes: DemoPosApi.34.cs ----------
    /// <summary>The product goes back to inheriting its category's stations.</summary>
    private static ProductDto StripStations(ProductDto p) => p with { KitchenStation = null!, ExtraStations = null! };
    private static decimal AdjustPrice(decimal price, ProductBulkRequest r) => MenuPriceMath.Apply(price, r.Percent, r.RoundTo);
    /// <summary>A tax rate as the bulk list shows it, e.g. "%10".</summary>
    private static string Oran(decimal ratePercent) => "%" + ratePercent.ToString("0.##", ylt);

    // ---------- promotions: DemoPosApi.34.cs to .37.cs, .50.cs ----------
    private PromotionRow Lookup(Guid id) => RequiredEnvironment(id);                       // DemoPosApi.34.cs
    private static bool DayApplies(DateOnly day, PromotionScheduleDto schedule) => WindowMatches(day, schedule); // DemoPosApi.50.cs
    private IEnumerable<PromotionDto> GetPromotions() => Store().Select(Project);           // DemoPosApi.35.cs
    private void RefreshPromotions() => Environments();                                      // DemoPosApi.34.cs
    private OrderDto BuildOrderSnapshot(DemoOrder order) => ToDto(order);                    // DemoPosApi.28.cs

    // ---------- purchase drafts: DemoPosApi.18.cs, .38.cs ----------
    private WarehouseDto d(Guid warehouseId) => Wh(warehouseId);                             // DemoPosApi.18.cs
    private elc h(Guid draftId) => Draft(draftId);                                           // DemoPosApi.38.cs
    private PurchaseDraftDto A(elc draft) => Dto(draft);                                     // DemoPosApi.38.cs
    private PurchaseDraftLineDto A(int lineNo, PurchaseDraftLineRequest r) => Line(lineNo, r); // DemoPosApi.38.cs
    private DemoUser? A(Permission permission, string? approvalPin, bool inventory, bool allowDeviceWithoutUser)
        => RequirePermission(permission, approvalPin, inventory, allowDeviceWithoutUser);   // DemoPosApi.Plumbing.cs
}
