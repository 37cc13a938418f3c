namespace Galvotec.Pos.Server.Reporting;

/// <summary>Texts of the stock cover rows (<see cref="ExecStockCover"/>): why an item has no days-left figure,
/// and the take-this-much text of an item that needs no order.</summary>
public static class ExecDictionaryKeys
{
    public const string StockCoverNoSalesHistory = "Satış geçmişi yok";
    public const string StockCoverNoBurnRate = "Tüketim hızı hesaplanamadı";
    public const string StockCoverStocked = "Stok yeterli";
}
