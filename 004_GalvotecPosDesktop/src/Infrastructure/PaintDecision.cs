namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>What the paint-storm guard does with a render exception.</summary>
public enum PaintDecision
{
    Pass,
    Swallow
}
