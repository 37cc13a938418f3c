namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Reason codes the server gives when a product's stock setup is not saved.</summary>
public static class Localize
{
    public const string ProductHasRecipe = "product_has_recipe";
    public const string HasOtherReferences = "item_has_other_references";
    public const string AlreadyDone = "stock_setup_already_done";
    public const string HasHistory = "item_has_history";
}

public static partial class StockSetupTexts
{
    public const string RecipeOfChildrenException = "ürünün reçetesi var";
    public const string ItemHasOtherLinksException = "stok kalemi başka ürünlere bağlı";
    public const string AlreadyDoneException = "stok kurulumu zaten yapılmış";
    public const string ItemHasHistoryException = "stok kaleminin hareketleri var";
    public const string OperationFailedException = "işlem tamamlanamadı";

    /// <summary>Name shown for a product with no choice yet.</summary>
    public const string Unset = "Seçilmedi";
}
