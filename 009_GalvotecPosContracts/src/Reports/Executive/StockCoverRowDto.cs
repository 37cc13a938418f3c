using System;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// One product on the item-agnostic ledger (an item's <c>LedgerKey</c> —
/// a linked CRM product id, else the local id). Paired rows merge CRM and
/// local stock onto this single shared balance. Raw figures are in the item's
/// base unit. <c>OnHand</c> is signed; a negative balance surfaces as
/// <c>BaseUnknown</c>, never with a number.
///
/// <c>SupplierId</c>/<c>SupplierName</c> and <c>EstimatedNetTotal</c> mirror the
/// CRM <c>ProductDto</c> (supplier from its newest purchase; net total =
/// <c>SuggestedQuantity</c> × last supplier buy price) — populated by the CRM
/// leg, null for a manual product (its rows group on the shared Not-mapped
/// bucket) and on CRM-down envelopes.
/// </summary>
public sealed record StockCoverRowDto
{
    public Guid StockItemId { get; init; }
    public string Name { get; init; }
    public string Group { get; init; }
    public StockUnit Unit { get; init; }
    /// <summary>
    /// Signed base-unit balance; when negative the row reports BaseUnknown and shows no number, so
    /// consumers must not render this value directly.
    /// </summary>
    public decimal OnHand { get; init; }
    public string OnHandText { get; init; }
    public decimal? OnHandPacks { get; init; }
    public string PackLabel { get; init; }
    public decimal DailyAverage { get; init; }
    /// <summary>
    /// Null when no days-left figure applies, for example an unknown or negative balance;
    /// DepletionDate follows the same rule.
    /// </summary>
    public int? DaysLeft { get; init; }
    public DateOnly? DepletionDate { get; init; }
    public StockCoverState State { get; init; }
    public string NoDataReason { get; init; }
    /// <summary>
    /// Raw quantity in the item's base unit; SuggestedPacks and SuggestedText are display forms of
    /// this same figure.
    /// </summary>
    public decimal SuggestedQuantity { get; init; }
    public decimal? SuggestedPacks { get; init; }
    public string SuggestedText { get; init; }
    /// <summary>
    /// DraftQuantity is expressed in DraftUnitLabel's unit, which may differ from the base unit via
    /// DraftConversionId.
    /// </summary>
    public decimal DraftQuantity { get; init; }
    public string DraftUnitLabel { get; init; }
    public Guid? DraftConversionId { get; init; }
    /// <summary>
    /// Supplier fields and EstimatedNetTotal are filled only by the CRM leg; they stay null for
    /// manual products, which group under the shared Not-mapped bucket, and on CRM-down envelopes.
    /// </summary>
    public Guid? SupplierId { get; init; }
    public string SupplierName { get; init; }
    /// <summary>
    /// SuggestedQuantity times the last supplier buy price, e.g. 12 units at 4.50 gives 54.00.
    /// </summary>
    public decimal? EstimatedNetTotal { get; init; }

    /// <summary>
    /// Parameter order must stay aligned with Deconstruct; both list the twenty-two fields in
    /// declaration order.
    /// </summary>
    public StockCoverRowDto(Guid StockItemId, string Name, string Group, StockUnit Unit, decimal OnHand,
        string OnHandText, decimal? OnHandPacks, string PackLabel, decimal DailyAverage, int? DaysLeft,
        DateOnly? DepletionDate, StockCoverState State, string NoDataReason, decimal SuggestedQuantity,
        decimal? SuggestedPacks, string SuggestedText, decimal DraftQuantity, string DraftUnitLabel,
        Guid? DraftConversionId, Guid? SupplierId, string SupplierName, decimal? EstimatedNetTotal)
    {
        this.StockItemId = StockItemId;
        this.Name = Name;
        this.Group = Group;
        this.Unit = Unit;
        this.OnHand = OnHand;
        this.OnHandText = OnHandText;
        this.OnHandPacks = OnHandPacks;
        this.PackLabel = PackLabel;
        this.DailyAverage = DailyAverage;
        this.DaysLeft = DaysLeft;
        this.DepletionDate = DepletionDate;
        this.State = State;
        this.NoDataReason = NoDataReason;
        this.SuggestedQuantity = SuggestedQuantity;
        this.SuggestedPacks = SuggestedPacks;
        this.SuggestedText = SuggestedText;
        this.DraftQuantity = DraftQuantity;
        this.DraftUnitLabel = DraftUnitLabel;
        this.DraftConversionId = DraftConversionId;
        this.SupplierId = SupplierId;
        this.SupplierName = SupplierName;
        this.EstimatedNetTotal = EstimatedNetTotal;
    }

    public void Deconstruct(out Guid StockItemId, out string Name, out string Group, out StockUnit Unit, out decimal OnHand,
        out string OnHandText, out decimal? OnHandPacks, out string PackLabel, out decimal DailyAverage, out int? DaysLeft,
        out DateOnly? DepletionDate, out StockCoverState State, out string NoDataReason, out decimal SuggestedQuantity,
        out decimal? SuggestedPacks, out string SuggestedText, out decimal DraftQuantity, out string DraftUnitLabel,
        out Guid? DraftConversionId, out Guid? SupplierId, out string SupplierName, out decimal? EstimatedNetTotal)
    {
        StockItemId = this.StockItemId;
        Name = this.Name;
        Group = this.Group;
        Unit = this.Unit;
        OnHand = this.OnHand;
        OnHandText = this.OnHandText;
        OnHandPacks = this.OnHandPacks;
        PackLabel = this.PackLabel;
        DailyAverage = this.DailyAverage;
        DaysLeft = this.DaysLeft;
        DepletionDate = this.DepletionDate;
        State = this.State;
        NoDataReason = this.NoDataReason;
        SuggestedQuantity = this.SuggestedQuantity;
        SuggestedPacks = this.SuggestedPacks;
        SuggestedText = this.SuggestedText;
        DraftQuantity = this.DraftQuantity;
        DraftUnitLabel = this.DraftUnitLabel;
        DraftConversionId = this.DraftConversionId;
        SupplierId = this.SupplierId;
        SupplierName = this.SupplierName;
        EstimatedNetTotal = this.EstimatedNetTotal;
    }
}
