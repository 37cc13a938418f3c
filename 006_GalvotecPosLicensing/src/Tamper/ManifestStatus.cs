namespace Galvotec.Pos.Licensing.Tamper;

public enum ManifestStatus
{
    /// <summary>No manifest and no manifest key pinned.</summary>
    Missing = 1,

    /// <summary>Manifest present, but its signing key is not trusted by this build.</summary>
    UnknownKey = 2,

    /// <summary>Manifest structurally broken or its signature does not verify.</summary>
    Invalid = 3,

    /// <summary>Manifest verifies, but one or more protected files are absent or altered.</summary>
    Mismatch = 4,

    /// <summary>
    /// Manifest verified and every protected file matches.
    /// </summary>
    Valid = 5,
}
