namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// Names and detail texts the integrity manifest (<see cref="Tamper.IntegrityManifest"/>) reads from here.
/// </summary>
public static partial class CanonicalJson
{
    public const string IntegrityManifestFormat = SignedDocument.ManifestFormat;
    public const string KidPropertyName = "kid";
    public const string DefaultSignedDocumentProduct = LicensePayload.ProductLokmo;
    public const string EmptyComponent = "";
    public const string EmptyVersion = "";
    public const string DllExtension = ".dll";
    public const string ExeExtension = ".exe";

    public const string MissingManifestDetail = "[INTEGRITY] Manifest missing";
    public const string ParseFailureDetail = "[INTEGRITY] Manifest could not be parsed";
    public const string UnknownSigningKeyDetail = "[INTEGRITY] Manifest signing key '";
    public const string ComponentMismatchDetail = "[INTEGRITY] Manifest component '";
    public const string ExpectedSuffix = "' is not the expected one";
    public const string SignatureFailureDetail = "[INTEGRITY] Manifest signature invalid";
    public const string PayloadParseFailureDetail = "[INTEGRITY] Manifest payload could not be read";
    public const string TraversalDetail = "[INTEGRITY] Path leaves the install tree: ";
    public const string MissingFilePrefix = "[INTEGRITY] Missing file: ";
    public const string HashMismatchPrefix = "[INTEGRITY] Hash mismatch: ";
    public const string UnexpectedFilePrefix = "[INTEGRITY] Unexpected binary: ";
    public const string IoReadFailedPrefix = "[INTEGRITY] Could not read: ";
    public const string ExceptionSeparator = " (";
    public const string ExceptionClose = ")";
    public const string VerifyReadFaultTemplate = "[INTEGRITY] Could not read {Path}";
}
