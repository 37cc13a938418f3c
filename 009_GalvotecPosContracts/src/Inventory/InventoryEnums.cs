namespace Galvotec.Pos.Contracts.Inventory;

// The numbers in these enums are sent and stored. The server casts them to and from the core
// inventory enums, so each must list the same members with the same values as its core twin.

public enum StockUnit
{
    Gram = 1,
    Kilogram = 2,
    Milliliter = 3,
    Liter = 4,
    Piece = 5,
    Portion = 6
}

public enum StockItemKind
{
    RawMaterial = 1,
    Resale = 2
}

public enum WarehouseKind
{
    Main = 1,
    Kitchen = 2,
    Bar = 3
}

public enum StockDocumentType
{
    Purchase = 1,
    Opening = 2,
    Transfer = 3,
    Count = 4,
    Waste = 5,
    SupplierReturn = 6,
    BranchTransferOut = 7,
    BranchTransferIn = 8,
    Recipe = 9,
    Variance = 10,
    Void = 11
}

/// <summary>
/// Pending is 1: the line-lock trigger lets document lines change only while the status is 1.
/// </summary>
public enum StockDocumentStatus
{
    Pending = 1,
    Posted = 2,
    Reversed = 3,
    Cancelled = 4
}

/// <summary>
/// The purchase summary SQL reads Purchase as 1, Sale as 5, Comp as 6 and the two wastes as 7
/// and 8.
/// </summary>
public enum StockMovementType
{
    Purchase = 1,
    Opening = 2,
    TransferOut = 3,
    TransferIn = 4,
    Sale = 5,
    Comp = 6,
    VoidWaste = 7,
    Waste = 8,
    CountAdjustment = 9,
    SupplierReturn = 10,
    BranchTransferOut = 11,
    BranchTransferIn = 12
}

public enum WasteReason
{
    Expired = 1,
    Spoiled = 2,
    Damaged = 3,
    Preparation = 4,
    StaffMeal = 5,
    Other = 9
}

/// <summary>Stock position against the minimum: Low is at or below it, Critical and Out below.</summary>
public enum StockLevelStatus
{
    Ok = 1,
    Low = 2,
    Critical = 3,
    Out = 4
}

public enum SupplierPaymentMethod
{
    Cash = 1,
    Bank = 2
}

/// <summary>How a menu product is tracked in stock; None is an unanswered question.</summary>
public enum StockSetupChoice
{
    None = 0,
    Resale = 1,
    Recipe = 2,
    Untracked = 3
}

/// <summary>Result of one row of the resale setup.</summary>
public enum SetupOutcome
{
    Created = 1,
    Linked = 2,
    AlreadyLinked = 3,
    Failed = 5
}
