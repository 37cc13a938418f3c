using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Display texts for the stock enums the desktop binds to.</summary>
public static class StockTexts
{
    /// <summary>
    /// The key is the enum type name, an underscore and the member name, so one lookup serves every
    /// stock enum; a missing key shows the member name.
    /// </summary>
    public static string Of<T>(T value) where T : struct, Enum =>
        Strings.ResourceManager.GetString(typeof(T).Name + "_" + value, Strings.Culture) ?? value.ToString();

    /// <summary>
    /// Any document type without its own arm gets the shared default prefix.
    /// </summary>
    public static string Prefix(StockDocumentType t) => t switch
    {
        StockDocumentType.Purchase => baa.gaz.zG(),
        StockDocumentType.Transfer => baa.gaz.zg(),
        StockDocumentType.Waste => baa.gaz.zH(),
        StockDocumentType.Recipe => baa.gaz.zh(),
        StockDocumentType.Count => baa.gaz.zI(),
        StockDocumentType.Variance => baa.gaz.zi(),
        StockDocumentType.Void => baa.gaz.zJ(),
        _ => baa.gaz.zj()
    };

    /// <summary>
    /// The badge for an item at or below its alert threshold; null for any other status.
    /// </summary>
    public static string? Badge(StockLevelStatus s) => s switch
    {
        StockLevelStatus.Out => Strings.StockLevelStatus_Out,
        StockLevelStatus.Low => Strings.StockLevelStatus_Low,
        _ => null
    };
}
