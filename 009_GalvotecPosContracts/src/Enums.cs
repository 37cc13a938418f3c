/*
 * Declares the numeric codes shared across the POS contracts for audit actions, cash, devices,
 * discounts, kitchen tickets, order lines, meal cards, modifiers, orders, payments, permissions,
 * bill splitting and tables. Every member has an explicit value, so the number a member maps to
 * does not depend on where it is declared.
 */
namespace Galvotec.Pos.Contracts;

public enum AuditAction
{
    Added = 1,
    Modified = 2,
    Deleted = 3,
    Security = 4
}

public enum CashMovementType
{
    In = 1,
    Out = 2
}

public enum CashSessionStatus
{
    Open = 1,
    Closed = 2
}

public enum DeviceKind
{
    Desktop = 1,
    WaiterHandheld = 2,
    KitchenDisplay = 3,
    /// <summary>Customer-facing display.</summary>
    Display = 4,
    Kiosk = 5,
    /// <summary>Phone bridge that reports incoming calls.</summary>
    CallerId = 6,
    Other = 9
}

public enum DiscountKind
{
    Percent = 1,
    Amount = 2
}

public enum KitchenTicketKind
{
    New = 1,
    Void = 2
}

/// <summary>
/// Declaration order is not numeric order. Sorted by value, the members run Added, SentToKitchen,
/// Ready, Served, Preparing, Voided, so a numeric comparison such as status &gt; Served is true for
/// Preparing.
/// </summary>
public enum LineStatus
{
    Added = 1,
    SentToKitchen = 2,
    Ready = 3,
    Served = 4,
    Voided = 9,
    Preparing = 5
}

public enum MealCardType
{
    Sodexo = 1,
    Multinet = 2,
    Setcard = 3,
    Ticket = 4,
    Metropol = 5,
    SodexoQr = 6,
    MultinetQr = 7,
    Other = 9
}

public enum ModifierKind
{
    Extra = 1,
    Remove = 2,
    Option = 3
}

public enum OrderStatus
{
    Open = 1,
    PartiallyPaid = 2,
    Closed = 3,
    Cancelled = 4
}

public enum OrderType
{
    DineIn = 1,
    TakeAway = 2,
    Delivery = 3,
    Channel = 4,
    QrMenu = 5,
    QuickSale = 6
}

public enum PaymentType
{
    Cash = 1,
    CreditCard = 2,
    MealCard = 3,
    OnAccount = 4,
    AppBalance = 5,
    ChannelPayment = 6,
    Qr = 7
}

/// <summary>
/// Values run from 1 to 27 with no gaps, one number per permission.
/// </summary>
public enum Permission
{
    OrderCreate = 1,
    OrderTransfer = 2,
    OrderVoid = 3,
    ApplyDiscount = 4,
    Comp = 5,
    ReopenOrder = 6,
    TakePayment = 7,
    RefundPayment = 8,
    OpenShift = 9,
    CloseShift = 10,
    ViewReports = 11,
    ManageMenu = 12,
    ManageUsers = 13,
    ManageSettings = 14,
    ManageCustomers = 15,
    ManageFloor = 16,
    KitchenDisplay = 17,
    StockView = 18,
    StockManage = 19,
    StockCount = 20,
    StockApproveCount = 21,
    BranchManage = 22,
    ManageCampaigns = 23,
    ChangeProductAvailability = 24,
    FiscalCancelWithoutReceipt = 25,
    OwnerCash = 26,
    /// <summary>Introduced with client 1.1.1; kept off older clients (server LegacyPermissions).</summary>
    OpenCloseShift = 27
}

public enum SplitMode
{
    Equal = 1,
    ByGuests = 2,
    ByItems = 3,
    ByAmounts = 4
}

/// <summary>
/// Starts at 0, so an unset TableStatus defaults to Empty. In every other enum here, the default
/// value 0 matches no member.
/// </summary>
public enum TableStatus
{
    Empty = 0,
    Occupied = 1,
    BillRequested = 2,
    Reserved = 3
}
