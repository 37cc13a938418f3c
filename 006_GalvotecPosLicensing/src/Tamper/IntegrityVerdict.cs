namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Verified and UnsignedDevelopmentBuild are the only outcomes that are not Tampered.
/// </summary>
public enum IntegrityVerdict
{
    /// <summary>Manifest exists, a trusted key verified it, every hash matches.</summary>
    Verified = 1,

    /// <summary>No manifest and no manifest key pinned.</summary>
    UnsignedDevelopmentBuild = 2,

    /// <summary>Anything else: wrong/invalid manifest, a hash mismatch, a missing or unpinned key.</summary>
    Tampered = 3,
}
