namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Stok belge işlemlerinin adları; işlem bağlamı (<see cref="Security.OpContextFactory"/>) bu adla
/// kurulur ve denetim kaydına işlenir.
/// </summary>
public static class RequiredStockOps
{
    public const string DocumentCreate = "stock.document.create";
    public const string OpeningStockSet = "stock.opening";
    public const string Transfer = "stock.transfer";
    public const string Waste = "stock.waste";
    public const string ReturnSupplier = "stock.return-supplier";
    public const string BranchSupply = "stock.branch-transfer.out";
    public const string BranchConsume = "stock.branch-transfer.in";
    public const string StockCountStart = "stock.count";
}
