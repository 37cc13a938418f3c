namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>Platform abstraction over raw hardware identifiers.</summary>
public interface IHardwareInfoSource
{
    HardwareInfo Read();
}
