using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Loyalty;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The demo pieces name the same in-memory records under several names (DemoOrder, Order, OrderRec,
// OrderState, ...). Each record is written once here or in DemoPosApi.OrderRecords.cs; a piece reaches it under its
// own name through a using alias at its top, and a member it names differently is a property over
// the one field.
public sealed partial class DemoPosApi
{
    internal sealed partial class DemoOrder
    {
        public string Source;
        public string ServerName;
        public string ServerUsername;
        public Guid? ServerId;
        public string CompanyName;
        public string TaxOffice;
        public string TaxNumber;
        public bool BillRequested;
        public bool FiscalPending;
        public string FiscalPendingReason;
        public string FiscalPendingNote;
        public DateTimeOffset? FiscalPendingSince;
        public bool FiscalReviewPending;
        public int? FiscalSeq;
        public string FiscalSaleKey;
        public int SaleSequence;
        public bool FiscalRecoveryRequired;
        public bool WaiterCalled;
        public string BridgeMachineId;
        public string MachineId;
        /// <summary>The waiter an order is served by, shown as its server.</summary>
        public string WaiterCode { get => ServerName; set => ServerName = value; }
        public string DisplayNumber;

        public Guid OrderId => Id;
        public int OrderNumber { get => Number; set => Number = value; }
        public int CheckNo => Number;
        public Guid? MasaId { get => TableId; set => TableId = value; }
        public string TableNumber => TableName;
        public DateOnly IsletmeGunu { get => BusinessDate; set => BusinessDate = value; }
        public Guid? WaiterId { get => ServerId; set => ServerId = value; }
        public decimal? ServicePercent { get => ServiceChargePercent; set => ServiceChargePercent = value; }
        public string CancellationReason { get => CancelReason; set => CancelReason = value; }
        public DateTimeOffset? SettledAt { get => ClosedAt; set => ClosedAt = value; }
        public bool HasReceipt => FiscalNumber != null;
        public int Guests { get => GuestCount; set => GuestCount = value; }
        public DateOnly BizTarih { get => BusinessDate; set => BusinessDate = value; }
        public Guid? LinkedOrderId { get => MergedIntoOrderId; set => MergedIntoOrderId = value; }
        public Guid CreatedByUserId { get => CreatedById; set => CreatedById = value; }
        public int DailySeq { get => Number; set => Number = value; }
        public int DisplayNo => Number;
        public int OrderNo => Number;
        public DateOnly Date { get => BusinessDate; set => BusinessDate = value; }
        public DateOnly BusinessDay { get => BusinessDate; set => BusinessDate = value; }
        public string TableNo => TableName;
        public Guid StaffId { get => CreatedById; set => CreatedById = value; }
        public string CreatedByUsername => CreatedByName;
        public DateTimeOffset OpenedAt => CreatedAt;
        public DateTimeOffset PlacedAtUtc => CreatedAt.ToUniversalTime();
        public List<DemoOrderLine> Items => Lines;
        public DiscountDto OrderDiscount { get => Discount; set => Discount = value; }
        public int Revision => Version;
        public string ReceiptNo { get => FiscalNumber; set => FiscalNumber = value; }
        public string ReceiptNumber => FiscalNumber;
        public string FiscalReceiptNo { get => FiscalNumber; set => FiscalNumber = value; }
        public string SaleKey { get => FiscalSaleKey; set => FiscalSaleKey = value; }
        public string FiscalBuyerName { get => BuyerName; set => BuyerName = value; }
        public string FiscalBuyerTaxId { get => BuyerTaxId; set => BuyerTaxId = value; }
        public FiscalDocumentType FiscalDocumentType { get => DocumentType; set => DocumentType = value; }
        public string FiscalPrintError { get => FiscalError; set => FiscalError = value; }
        public bool Printed { get => IsPrinted; set => IsPrinted = value; }
        public DateTimeOffset? FiscalPendingDate { get => FiscalPendingSince; set => FiscalPendingSince = value; }
        /// <summary>An order is locked for editing once its bill is asked for.</summary>
        public bool IsLocked { get => BillRequested; set => BillRequested = value; }
        public string WaiterName => ServerName ?? CreatedByName;
        /// <summary>Set by the branch sync, which the demo does not run; stays false.</summary>
        public bool AwaitingReenterAfterSync;
    }

    internal sealed partial class DemoOrderLine
    {
        public int? GuestNo;
        public string KitchenStation;
        public bool IsWaste;
        public bool IsFromPaidOut;
        public bool PaidOut;
        public bool PartPriced;
        public decimal? OpenPrice;
        public bool PartPaid;
        public bool FromSetMenu;
        public bool VoidedAfterKitchenTicket;
        public bool ConsumptionReversed;
        public bool TransferredOut;
        /// <summary>Set by the operations sync, which the demo does not run; stays false.</summary>
        public bool IsSyncedToOps;
        public Guid? CompBy;
        public string CompReason;
        public DateTimeOffset? CompAt;
        public DateTimeOffset? VoidedAt;
        public Guid? ApprovedUserId;
        public Guid? KitchenDestinationId;

        public Guid LineId { get => Id; set => Id = value; }
        public decimal Qty { get => Quantity; set => Quantity = value; }
        public decimal Miktar { get => Quantity; set => Quantity = value; }
        public bool Ikram { get => IsGift; set => IsGift = value; }
        public decimal UnitGross { get => UnitPrice; set => UnitPrice = value; }
        public LineStatus LineStatus { get => Status; set => Status = value; }
        public bool IkramMi { get => IsGift; set => IsGift = value; }
        public bool IsComp { get => IsGift; set => IsGift = value; }
        public ProductDto Item { get => Product; set => Product = value; }
        public decimal Price { get => UnitPrice; set => UnitPrice = value; }
        public string CancelReason { get => VoidReason; set => VoidReason = value; }
        public string CancelledBy { get => VoidedByName; set => VoidedByName = value; }
        public DateTimeOffset? CancelledAt { get => VoidedAt; set => VoidedAt = value; }
        public bool CancelledAfterStart { get => VoidedAfterKitchenTicket; set => VoidedAfterKitchenTicket = value; }
        public DemoOrderLine Clone(Guid newId) => CloneWithId(newId);
        public DiscountDto IndirimOrani { get => Discount; set => Discount = value; }
        public DateTimeOffset OrderedAt { get => AddedAt; set => AddedAt = value; }
        public DateTimeOffset? KitchenSentAt { get => SentAt; set => SentAt = value; }
        public decimal LineTotal => Status == LineStatus.Voided || IsVoided ? 0m : UnitPrice * Quantity;
    }

    internal sealed partial class DemoCashSession
    {
        public decimal? ExpectedCash;

        public decimal OpeningCash { get => OpeningFloat; set => OpeningFloat = value; }
        public decimal? CountedTotal { get => CountedCash; set => CountedCash = value; }
    }

    /// <summary>Demo kullanıcısı; parçalar User, DemoUser ve UserPublic adlarıyla kullanır.</summary>
    internal sealed class DemoUser
    {
        public Guid Id;
        public string Name = "";
        public string Pin = "";
        public Guid RoleId;
        public bool IsActive = true;
        public bool IsAdmin;
        public bool PinNeedsChange;
        public DateTimeOffset? PinChangedAt;
        public DateTimeOffset? LastLoginAt;
        public string KitchenStation;

        public Guid UserId => Id;
        public Guid StaffId => Id;
        public Guid KullaniciId => Id;
        public bool MustChangePin { get => PinNeedsChange; set => PinNeedsChange = value; }
        public string Ad { get => Name; set => Name = value; }
        public bool AktifMi { get => IsActive; set => IsActive = value; }
        public Guid RolId { get => RoleId; set => RoleId = value; }
        public bool PinDegisti { get => !PinNeedsChange; set => PinNeedsChange = !value; }
        public DateTimeOffset? PinTarihi { get => PinChangedAt; set => PinChangedAt = value; }
        public string DisplayName => Name;
        public string FullName => Name;
        public string UserName => Name;
        public string UserKey => Id.ToString("N");
        /// <summary>The name a user is shown under on orders.</summary>
        public string Code => Name;
    }

    /// <summary>Demo rolü (RoleRow).</summary>
    internal sealed class RoleRow
    {
        public Guid Id;
        public string Name = "";
        public bool IsActive = true;
        public HashSet<Permission> Permissions = [];
        public HashSet<Permission> RestrictedPermissions = [];
        public decimal? DailyCompLimit;
        public decimal? MaxDiscountPercent;

        public HashSet<Permission> ApprovalRequired { get => RestrictedPermissions; set => RestrictedPermissions = value; }
        public decimal? DiscountPercentLimit { get => MaxDiscountPercent; set => MaxDiscountPercent = value; }
        public string Ad { get => Name; set => Name = value; }
        public bool AktifMi { get => IsActive; set => IsActive = value; }
        public HashSet<Permission> Izinler { get => Permissions; set => Permissions = value; }
        public decimal? GunlukIkramLimiti { get => DailyCompLimit; set => DailyCompLimit = value; }
        public decimal? IskontoYuzde { get => MaxDiscountPercent; set => MaxDiscountPercent = value; }
    }

    /// <summary>Demo masası (DemoTable, TableState).</summary>
    internal sealed class DemoTable
    {
        public Guid Id;
        public Guid AreaId;
        public string Name = "";
        public int Capacity;
        public int SortOrder;
        public bool IsActive = true;
        public string ReservationJson;
        public TableStatus Status;
        public DemoOrder ActiveOrder;
        public bool Checked;

        public Guid? OrderId => ActiveOrder?.Id;
        public string Adi { get => Name; set => Name = value; }

        public Guid ZoneId => AreaId;
        public string Number => Name;
        public int Seats { get => Capacity; set => Capacity = value; }
    }

    /// <summary>Demo stok kartı (DemoStockItem, demoStockItem, StockItemState, 49'daki DemoLine).</summary>
    internal sealed class DemoStockItem
    {
        public Guid Id;
        public string Name = "";
        public string Code;
        public string Sku;
        public string Barcode;
        public string Group;
        public string Notes;
        public StockItemKind Kind;
        public StockUnit BaseUnit;
        public decimal Qty;
        public decimal? MinQuantity;
        public decimal AverageCost;
        public decimal LastCost;
        public bool IsActive = true;
        public bool TracksExpiry;
        public bool DailyStockAllowed;
        public Guid? SupplierId;
        public Guid? ProductId;
        public Guid? LinkedModifierId;
        public Guid? DefaultWarehouseId;
        public Guid? DefaultPurchaseConversionId;
        public List<StockItemConversionDto> Conversions = [];
        public decimal? Cap;
        public decimal Price;
        public bool IsTracked = true;

        public decimal Cost { get => AverageCost; set => AverageCost = value; }
        public decimal PurchasePrice { get => LastCost; set => LastCost = value; }
        public decimal LastPurchasePrice { get => LastCost; set => LastCost = value; }
        public Guid? LinkedProductId { get => ProductId; set => ProductId = value; }
        public Guid? DepoId { get => DefaultWarehouseId; set => DefaultWarehouseId = value; }
        public Guid? PrefSup { get => SupplierId; set => SupplierId = value; }
        public bool Perishable { get => TracksExpiry; set => TracksExpiry = value; }
        public bool IsStockTracked { get => IsTracked; set => IsTracked = value; }
        public Guid ItemId => Id;
        public List<StockItemConversionDto> Variants => Conversions;
        public StockUnit Unit { get => BaseUnit; set => BaseUnit = value; }
        public string Category { get => Group; set => Group = value; }
        public decimal UnitCost { get => AverageCost; set => AverageCost = value; }
        public decimal Threshold => MinQuantity ?? 0m;
        public decimal? LowThreshold { get => MinQuantity; set => MinQuantity = value; }
        public decimal? CriticalLevel { get => MinQuantity; set => MinQuantity = value; }
        public Guid? DefaultSupplierId { get => SupplierId; set => SupplierId = value; }
        public Guid? WarehouseId { get => DefaultWarehouseId; set => DefaultWarehouseId = value; }
        public bool TracksLots => TracksExpiry;
    }

    /// <summary>Stok belgesi satırı (DemoStockDocumentLine, DemoMoveLine).</summary>
    internal sealed class DemoStockDocumentLine
    {
        public Guid Id = Guid.NewGuid();
        public int LineNo;
        public Guid StockItemId;
        public decimal Qty;
        public decimal BaseQty;
        public string UnitLabel;
        public decimal UnitCost;
        public decimal? UnitPrice;
        public decimal AverageCost;
        public decimal TaxRatePercent;
        public decimal LineTotal;
        public decimal LineTaxTotal;
        public decimal? SystemQty;
        public decimal? CountedQty;
        public decimal SuggestedQuantity;
        public string BatchNo;
        public DateOnly? BatchExpiryDate;

        public int LineNumber { get => LineNo; set => LineNo = value; }
        public decimal QuantityBase { get => BaseQty; set => BaseQty = value; }
        public decimal Total { get => LineTotal; set => LineTotal = value; }
        public decimal VatAmount { get => LineTaxTotal; set => LineTaxTotal = value; }
        public decimal? VatRate { get => TaxRatePercent; set => TaxRatePercent = value ?? 0m; }
        public decimal? BeforeQty { get => SystemQty; set => SystemQty = value; }
        public decimal? AfterQty { get => CountedQty; set => CountedQty = value; }
        public DateOnly? ExpiryDate { get => BatchExpiryDate; set => BatchExpiryDate = value; }
        public string LotNo { get => BatchNo; set => BatchNo = value; }
        public decimal Quantity { get => Qty; set => Qty = value; }
        public string Unit { get => UnitLabel; set => UnitLabel = value; }
        public string LotNumber => BatchNo;
        public DateOnly? ExpiresOn => BatchExpiryDate;
        public decimal Remaining => BaseQty;
    }

    /// <summary>Stok belgesi (StockDoc, DemoStockDocument, demoStockDocument, DocSlot, DemoStockDoc).</summary>
    internal sealed class DemoStockDocument
    {
        public Guid Id = Guid.NewGuid();
        public string Code;
        public StockDocumentType Type;
        public StockDocumentStatus Status;
        public Guid WarehouseId;
        public Guid? TargetWarehouseId;
        public Guid? SupplierId;
        public string SupplierName;
        public DateOnly DocumentDate;
        public DateOnly? DueDate;
        public string InvoiceNo;
        public DateOnly? InvoiceDate;
        public string WaybillNo;
        public WasteReason? WasteReason;
        public string Note;
        public string ReversalReason;
        public Guid CreatedByUserId;
        public string CreatedByName;
        public DateTimeOffset CreatedAt = DateTimeOffset.Now;
        public DateTimeOffset? PostedAt;
        public DateTimeOffset? ApprovedAt;
        public string ApprovedBy;
        public Guid? ReversalOfId;
        public Guid? ReversedById;
        public List<DemoStockDocumentLine> Lines = [];
        public string ExternalReference;

        public bool IsTransferOut => Type == StockDocumentType.Transfer && TargetWarehouseId is not null;
        public string DocumentNo { get => Code; set => Code = value; }
        public string Number { get => Code; set => Code = value; }
        public StockDocumentType DocumentType { get => Type; set => Type = value; }
        public Guid? DestinationWarehouseId { get => TargetWarehouseId; set => TargetWarehouseId = value; }
        public string SupplierNameSnapshot { get => SupplierName; set => SupplierName = value; }
        /// <summary>The document's number among those of its type.</summary>
        public int No;
        /// <summary>A branch transfer keeps the other branch's code in the waybill field.</summary>
        public string CounterpartyBranchCode => WaybillNo;
        public string CreatedByUserName => CreatedByName;
        public string UserName { get => CreatedByName; set => CreatedByName = value; }
        public string ResponsibleUser { get => CreatedByName; set => CreatedByName = value; }
        public DateOnly DayDate { get => DocumentDate; set => DocumentDate = value; }
        public DateOnly OccurredAt { get => DocumentDate; set => DocumentDate = value; }
        public DateTimeOffset? PostedAtUtc { get => PostedAt?.ToUniversalTime(); set => PostedAt = value; }
        public bool IsPosted => Status == StockDocumentStatus.Posted;
    }

    /// <summary>Stok hareketi (DemoMov, demoStockMovement).</summary>
    internal sealed class DemoMov
    {
        public long Id;
        public long Sequence;
        public StockMovementType Type;
        public Guid ItemId;
        public Guid WarehouseId;
        public decimal Qty;
        public decimal Cost;
        public DateOnly BusinessDate;
        public DateTimeOffset At;
        public string UserName;
        public Guid? DocumentId;
        public string DocumentNo;
        public Guid? TransferId;
        public Guid? OrderId;
        public Guid? ProductionId;
        public bool IsAdjustment;
        public string Note;
        public string Currency;

        public Guid? SourceLineId;
        public Guid? StaffId;

        public decimal BaseQty { get => Qty; set => Qty = value; }
        public DateTimeOffset OccurredAt { get => At; set => At = value; }
        public decimal Quantity { get => Qty; set => Qty = value; }
        public decimal UnitCost { get => Cost; set => Cost = value; }
        public DateTimeOffset CreatedAt { get => At; set => At = value; }
        public DateTimeOffset? OccurredAtUtc { get => At; set => At = value ?? At; }
        public DateTimeOffset? MovedAt { get => At; set => At = value ?? At; }
        public DateOnly DocumentDate { get => BusinessDate; set => BusinessDate = value; }
        public DateOnly DayDate { get => BusinessDate; set => BusinessDate = value; }
        public string CreatedBy { get => UserName; set => UserName = value; }
        public string DocumentCode { get => DocumentNo; set => DocumentNo = value; }
        public string Reason { get => Note; set => Note = value; }
        public Guid StockItemId => ItemId;
        /// <summary>The movement's id on the wire.</summary>
        public readonly Guid Key = Guid.NewGuid();
    }

    /// <summary>Rezervasyon (ReservationState, Reservasyon).</summary>
    internal sealed class ReservationState
    {
        public Guid Id;
        public Guid? TableId;
        public string GuestName = "";
        public string Phone;
        public int PartySize;
        public DateTimeOffset StartsAt;
        public int DurationMinutes;
        public int? LockLeadMinutes;
        public ReservationStatus Status;
        public string Notes;
        public DateOnly? BusinessDay;
        public DateTimeOffset? SeatedAt;
        public DateTimeOffset CreatedAt;
        public string CreatedBy;
        public Guid? CreatedById;

        public Guid? MasaId { get => TableId; set => TableId = value; }
        public string MusteriAdi { get => GuestName; set => GuestName = value; }
        public string Telefon { get => Phone; set => Phone = value; }
        public int KisiSayisi { get => PartySize; set => PartySize = value; }
        public DateTimeOffset Tarih { get => StartsAt; set => StartsAt = value; }
        public DateTimeOffset ReservationTime => StartsAt;
        public string ContactName => GuestName;
        public int? KilitPenceresiDakika { get => LockLeadMinutes; set => LockLeadMinutes = value; }
        public string Not { get => Notes; set => Notes = value; }
        public DateOnly? IsletmeGunu { get => BusinessDay; set => BusinessDay = value; }
        public DateTimeOffset? BaslamaVakti { get => SeatedAt; set => SeatedAt = value; }
        public Guid? TemsilciId { get => CreatedById; set => CreatedById = value; }
    }

    /// <summary>Masadan gelen QR isteği (QrTableRequestRec).</summary>
    internal sealed partial class QrTableRequestRec
    {
        public Guid Id;
        public Guid TableId;
        public string TableLabel;
        public QrTableRequestKind Kind;
        public QrTableRequestStatus Status;
        public DateTimeOffset CreatedAt;
        public string Note;
        public List<QrTableRequestLineDto> Lines = [];
        public decimal? Total;
        public string AreaName;
        public string Source;
        public string HandledBy;
        public DateTimeOffset? SeenAt;
        public DateTimeOffset? DecidedAt;
        public string DecisionNote;
        public string PrinterDocumentNo;
        public Guid? OrderId;

        public DateTimeOffset ReceivedAt => CreatedAt;
        public string Kaynak => Source;
        public DateTimeOffset? UstaKarar { get => DecidedAt; set => DecidedAt = value; }
        public string UstaNotu { get => DecisionNote; set => DecisionNote = value; }
    }

    /// <summary>Engelli arayan kaydı; numara yalnız özetiyle (Hash) tutulur.</summary>
    internal sealed class BlockedCallerRow(Guid id, string hash, string? reason, DateTimeOffset createdAt, string? createdBy,
        DateTimeOffset? reviewedAt, string? reviewedBy)
    {
        public Guid Id { get; } = id;
        public string Hash { get; } = hash;
        public string? Reason { get; } = reason;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public string? CreatedBy { get; } = createdBy;
        public DateTimeOffset? ReviewedAt { get; set; } = reviewedAt;
        public string? ReviewedBy { get; set; } = reviewedBy;
    }

    /// <summary>Adisyon toplamları.</summary>
    internal sealed record CalcResult(decimal Subtotal, decimal Discount, decimal Total, decimal Paid, decimal Balance, decimal Service);

    /// <summary>Ürün reçetesi (RecipeState, DemoRecipe, Recipe, DemoRecipeEntry).</summary>
    internal sealed class RecipeState
    {
        public Guid Id = Guid.NewGuid();
        public Guid ProductId;
        public Guid? PortionId;
        public string Name;
        public string Note;
        public decimal? YieldQuantity;
        public decimal? PortionFactor;
        public List<RecipeLineRequest> Lines = [];

        public bool IsActive = true;

        public decimal? OutputQuantity { get => YieldQuantity; set => YieldQuantity = value; }
        public Guid? SellPortionId { get => PortionId; set => PortionId = value; }
        public decimal Factor { get => PortionFactor ?? 1m; set => PortionFactor = value; }
        public decimal? ScaleOfBase { get => PortionFactor; set => PortionFactor = value; }
    }

    /// <summary>Kampanya kaydı (PromotionRow, OrganizationEntry).</summary>
    internal sealed class PromotionRow
    {
        public Guid Id;
        public PromotionDefinitionDto Definition;
        public PromotionSource Source;
        public bool Archived;
        public int Version = 1;
        public DateTimeOffset CreatedAt = DateTimeOffset.Now;
        public DateTimeOffset UpdatedAt = DateTimeOffset.Now;
        public DateTimeOffset ModifiedAt = DateTimeOffset.Now;
    }

    /// <summary>Bir siparişin kampanya durumu; ilk erişimde boş açılır.</summary>
    internal sealed class TrackedEntry
    {
        public string CouponCode;
        public string LoyaltyMember;
        public Guid? StaffUserId;
        public string StaffName;
        public List<SuppressedPromotionDto> Suppressed = [];
    }

    /// <summary>Paket servis kaydı (DemoDeliveryState, DeliveryRecord): sipariş ve servise dönen görünümü.</summary>
    internal sealed class DemoDeliveryState
    {
        public DeliveryOrderDto Dto;

        public DeliveryOrderDto Order { get => Dto; set => Dto = value; }
        public DeliveryOrderDto Meta { get => Dto; set => Dto = value; }
    }

    /// <summary>Yazarkasa işi.</summary>
    internal sealed partial class DemoFiscalJob
    {
        public Guid OrderKey = Guid.NewGuid();
        public Guid OrderId;
        public int OrderNo;
        public string TableName;
        public FiscalJobKind Kind;
        public FiscalJobStatus Status = FiscalJobStatus.Queued;
        public string Phase;
        public int CardPaymentCount;
        public DateTimeOffset CreatedAt = DateTimeOffset.Now;
        public DateTimeOffset? CompletedAt;
        public Guid? PaymentId;
        public PaymentType PaymentType;
        public string ErrorMessage;
        public string ErrorCode;
        public string IdempotencyKey;
        public string ReceiptNo;
    }

    /// <summary>Satın alma taslağı (DemoPurchaseDraft, DemoDraft).</summary>
    internal sealed partial class DemoPurchaseDraft
    {
        public Guid Id = Guid.NewGuid();
        public int Number;
        public PurchaseDraftStatus Status = PurchaseDraftStatus.Open;
        public DateOnly BusinessDate;
        public string CreatedBy;
        public Guid? WarehouseId;
        public Guid? SupplierId;
        public string SupplierName;
        public string Notes;
        public DateOnly? DueDate;
        public bool IsActive = true;
        public DateTimeOffset CreatedAt = DateTimeOffset.Now;
        public DateTimeOffset UpdatedAt = DateTimeOffset.Now;
        public List<PurchaseDraftLineDto> Lines = [];

        public string Code => Number.ToString();
    }

    /// <summary>Sayaç yüklemesi kaydı (CounterTopUpEntry).</summary>
    internal sealed class CounterTopUpEntry
    {
        public Guid AttemptId;
        public LoyaltyCounterTopUpDto Dto;
        public bool Spent;
        public DateTimeOffset StoredUtc;
    }

    /// <summary>Hazır bekleyen ön sipariş (DemoPreOrder).</summary>
    internal sealed class DemoPreOrder
    {
        public Guid Id = Guid.NewGuid();
        public string Label;
        public Guid? ReservationTableId;
        public DateTimeOffset? PlacedBy;
        public DateTimeOffset CreatedAt = DateTimeOffset.Now;
    }

    /// <summary>Stok geçmişi simülasyonunun kalem profili (DemoProfile, DemoSeedProfile).</summary>
    internal sealed record DemoProfile(decimal Base, decimal Weekend, decimal Summer, string? PackName, int[] Intervals,
        decimal UnitPrice, decimal Vat, decimal WasteRate, string? SupplierHint);

    /// <summary>Cari hesap hareketi (AccountEntryRecord, AccountEntry).</summary>
    /// <summary>One customer account entry: a sale raises the balance (debit), a collection lowers it (credit).</summary>
    internal sealed record AccountEntryRecord(Guid CustomerId, DateTimeOffset At, CustomerAccountEntryKind Kind, string Note,
        decimal Debit, decimal Credit, int? OrderId = null, PaymentType? PaymentMethod = null, string? UserDisplayName = null);

    /// <summary>Kampanya hesabının sonucu (PromotionResultDto, DemoPromotionEvaluation).</summary>
    internal sealed record PromotionResultDto(List<AppliedPromotionDto> Applied, List<LinePromotionDto> Lines,
        decimal BasketDiscount, string? BasketLabel, List<PromotionHintDto> Hints)
    {
        public decimal TotalDiscount => Lines.Sum(l => l.Amount) + BasketDiscount;
    }

    /// <summary>Kampanya hesabına giren satır.</summary>
    internal sealed class OrderLine
    {
        public Guid Id;
        public Guid? ProductId;
        public decimal Price;
        public decimal Qty;
        public bool Comp;
        public decimal Manual;
    }

    /// <summary>Merkezden gelen menü paketinin şubedeki karşılığı.</summary>
    internal sealed record CatalogMenuDto(Guid Version, IReadOnlyList<CategoryDto> Categories, IReadOnlyList<ProductDto> Products,
        IReadOnlyList<TableDto> Tables, DateTimeOffset StockUpdatedAt);

    /// <summary>Tohum verisinin ortak depoları (ref ile taşınır).</summary>
    internal struct SeedRefs
    {
        public WarehouseDto kitchen;
    }

    /// <summary>Rapor toplamlarının baktığı hareketler (ref ile taşınır).</summary>
    internal struct ReportRefs
    {
        public List<DemoMov> moves;
    }

    /// <summary>Bir kalemin üretilmiş stok geçmişi: günlük tüketim ve gelen mal.</summary>
    internal sealed class DemoHistory
    {
        public DateOnly Inv;
        public Dictionary<DateOnly, Purchasing.PurchaseEngine.Day> Days = [];
        public List<Purchasing.PurchaseEngine.Receipt> Incoming = [];
    }

    /// <summary>Kampanya önizlemesinin satır sonucu; üyesine bakan yok.</summary>
    internal sealed class PromotionPreviewLineResult
    {
    }

    /// <summary>Kasa çekimi (DemoCashWithdrawal): açık çekim ve harcanan tutar.</summary>
    internal sealed class DemoCashWithdrawal(Galvotec.Pos.Contracts.Cash.OpenCashWithdrawalDto open, string? approvedBy = null)
    {
        public Galvotec.Pos.Contracts.Cash.OpenCashWithdrawalDto Open { get; set; } = open;
        public decimal? Spent { get; set; }
        /// <summary>At settlement: the cash that came back, and the cash taken beyond the advance.</summary>
        public decimal Returned { get; set; }
        public decimal Extra { get; set; }
        public string? ApprovedBy { get; } = approvedBy;
    }

    /// <summary>Ortak çekimi satırı.</summary>
    internal sealed record OwnerDrawRecord(Galvotec.Pos.Contracts.Cash.OwnerDrawRowDto Row);
}
