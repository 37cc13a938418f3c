namespace Galvotec.Pos.Contracts.Health;

/// <summary>Ordered Green &lt; Yellow &lt; Red; the report level is the highest reason.</summary>
public enum HealthLevel
{
    Green = 0,
    Yellow = 1,
    Red = 2
}
