namespace Galvotec.Pos.Desktop.ExecutiveReports;

internal sealed partial class PerformanceReportService
{
    public sealed partial record ReportProduct
    {
        /// <summary>
        /// Positional deconstruction yields the six members in this fixed order, so callers
        /// unpacking by position depend on it.
        /// </summary>
        public void Deconstruct(out Guid id, out string name, out Guid categoryId, out decimal price, out decimal vat, out decimal? unitCost)
            => (id, name, categoryId, price, vat, unitCost) = (Id, Name, CategoryId, Price, Vat, UnitCost);
    }

    public sealed record DemoTable(Guid Id, string Name, Guid AreaId, string AreaName, int Capacity, int X, int Y);

    public sealed record DemoOrderLine(
        Guid ProductId, decimal Qty, decimal Gross, decimal Discount, bool Comp, decimal Vat)
    {
        /// <summary>
        /// Net amount of the line after its discount; a discount above the gross gives a negative
        /// total.
        /// </summary>
        public decimal Total => Gross - Discount;
    }

    public sealed class DemoOrder
    {
        public DateOnly BusinessDate;
        public DateTime OpenedAt;
        public DateTime ClosedAt;
        public Guid? TableId;
        public Guid? CustomerId;
        public Guid OrderId;
        public Guid UserId;
        public Galvotec.Pos.Contracts.OrderType OrderType;
        public Galvotec.Pos.Contracts.PaymentType PaymentType;
        public int GuestCount;
        public List<DemoOrderLine> Lines = [];
        public decimal GrossTotal;
        public decimal DiscountTotal;
        public decimal NetTotal;
        public bool IsComp;
        public int ItemCount;
        public decimal TipAmount;
        public int ReceiptNumber;
    }

    public sealed class DemoDayClose
    {
        /// <summary>
        /// Each new instance gets a fresh id unless it is assigned afterwards.
        /// </summary>
        public Guid Id = Guid.NewGuid();
        public DateOnly BusinessDate;
        public string DeviceName = string.Empty;
        public string StoreName = string.Empty;
        public Guid OpenedById;
        public DateTime OpenedAt;
        public Guid? ClosedById;
        public string? ClosedByName;
        public DateTime? ClosedAt;
        public decimal OpeningCash;
        public decimal CashSales;
        public decimal CardSales;
        public decimal OtherSales;
        public decimal CashIn;
        public decimal CashOut;
        public decimal CashTips;
        public decimal CashRefunds;
        public decimal? CountedCash;
        public string? Note;
        public List<Galvotec.Pos.Contracts.Reports.Executive.CashMovementRowDto> CashMovements = [];
        public List<Galvotec.Pos.Contracts.Reports.Executive.CashCountLineDto> CashCounts = [];

        /// <summary>
        /// Cash the drawer should hold: opening float plus cash sales, cash-ins and cash tips, less
        /// cash-outs and cash refunds. Card and other sales never enter it. Example: 200 + 850 + 50
        /// + 30 - 100 - 20 = 1010.
        /// </summary>
        public decimal Expected => OpeningCash + CashSales + CashIn + CashTips - CashOut - CashRefunds;
        /// <summary>
        /// Positive means more cash was counted than expected, negative means less. Before a count
        /// is entered the gap reads zero, so zero alone does not show the drawer balanced.
        /// </summary>
        public decimal Difference => CountedCash.HasValue ? CountedCash.Value - Expected : decimal.Zero;
    }

    private sealed record DemoStockLine(
        Guid ProductId, decimal Quantity, decimal Net, decimal NetEx, decimal CompQty, decimal? Cost);

    private sealed class DemoStockBatch
    {
        public required List<DemoOrder> Orders;
        public required Guid? ShiftId;
        public decimal CashTotal;
        public List<DemoStockLine> Lines = [];
    }
}
