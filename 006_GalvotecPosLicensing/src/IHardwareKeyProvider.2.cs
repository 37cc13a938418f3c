namespace Galvotec.Pos.Licensing;

/// <summary>Hardware key source.</summary>
public interface IHardwareKeyProvider
{
    /// <summary>
    /// Probe takes the license so a provider can check its own hardware against what the license
    /// expects.
    /// </summary>
    string Name { get; }
    HardwareKeyProbe Probe(LicensePayload license);
}
