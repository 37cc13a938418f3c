namespace Galvotec.Pos.Desktop.Domain;

/// <summary>What a stock unit measures.</summary>
public enum UnitDimension
{
    Count,
    Mass,
    Volume,
    Portion
}
