using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Client;

/// <summary>What the local manager knows at runtime. Role comes from setup answers/environment.</summary>
public sealed class LicenseManagerOptions
{
    // The value of `$product` in the canonical token payload.
    public string Product { get; init; } = LicensePayload.ProductLokmo;
    // Used for business-side reporting and for activation requests.
    public string Role { get; init; } = Protocol.HardwareRole.Kasa;
    public string? AppVersion { get; init; }
    /// <summary>
    /// Stable unless set otherwise.
    /// </summary>
    public ReleaseChannel AppChannel { get; init; } = ReleaseChannel.Stable;
    public LicenseKeyRing KeyRing { get; init; } = LicenseKeyRing.Default;
    /// <summary>
    /// Upper bound on how many used nonces are remembered; defaults to 64.
    /// </summary>
    public int MaxUsedNonces { get; init; } = 64;
}
