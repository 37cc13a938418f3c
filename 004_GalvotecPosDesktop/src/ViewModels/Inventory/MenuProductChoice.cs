using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// Товар таңдауға арналған тармақ — аты + санат атауы (іздеу де соны қарайды).
public sealed record MenuProductChoice(ProductDto Product, string CategoryName)
{
    public string Name => Product.Name;
    /// <summary>
    /// Prices are always shown in TRY, whatever the product's own settings.
    /// </summary>
    public string PriceText => Money.Format(Product.Price, "TRY");
    /// <summary>
    /// Name plus category, so a text display of the choice reads the same as the fields the search
    /// matches.
    /// </summary>
    public override string ToString() => $"{Product.Name} · {CategoryName}";
}
