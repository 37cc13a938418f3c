using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Siparişe uygulanan bir modifiyer — ad ve fiyat farkı anlık kopya (snapshot) olarak saklanır,
/// menü değişse de satır tutarı korunur.
/// </summary>
public sealed class OrderLineModifier : Entity
{
    private OrderLineModifier()
    {
        Name = string.Empty;
    }

    /// <summary>
    /// Price delta is rounded once here, so a line's modifier total never carries more precision
    /// than money.
    /// </summary>
    internal OrderLineModifier(Guid orderLineId, Guid modifierId, string name, ModifierKind kind, decimal priceDelta)
    {
        OrderLineId = orderLineId;
        ModifierId = modifierId;
        Name = name;
        Kind = kind;
        PriceDelta = MoneyMath.Round(priceDelta);
    }

    public Guid OrderLineId { get; private set; }

    public Guid ModifierId { get; private set; }

    /// <summary>Modifiyer adının anlık kopyası.</summary>
    public string Name { get; private set; }

    public ModifierKind Kind { get; private set; }

    public decimal PriceDelta { get; private set; }
}
