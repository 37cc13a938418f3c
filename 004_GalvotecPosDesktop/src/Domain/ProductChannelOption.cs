using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>One entry of the product sales report's channel list.</summary>
public sealed record ProductChannelOption(string Name, OrderType? Type, Guid? AreaId)
{
    /// <summary>
    /// The channel list shows this text, so Name is what the picker displays.
    /// </summary>
    public override string ToString() => Name;
}
