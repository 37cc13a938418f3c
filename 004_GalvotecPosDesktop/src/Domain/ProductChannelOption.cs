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

/// <summary>Fixed parts of the channel list's names.</summary>
public static class ProductChannelLabels
{
    /// <summary>Put before an area's name in its dine-in row ("Salon · Bahçe").</summary>
    public const string DineInPrefix = "Salon · ";
}
