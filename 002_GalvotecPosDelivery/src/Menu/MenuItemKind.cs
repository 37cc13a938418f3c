/*
 * Classifies a menu entry as a product or an option.
 */
namespace Galvotec.Pos.Delivery.Menu;

public enum MenuItemKind
{
    Product = 1,
    Option = 2
}
