using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Import;

/// <summary>
/// <c>POST /api/v1/import/file</c> body.
/// File ≤ 500 KB binary → ≤ 700 KB Base64 string after encoding (we leave 700 K so UTF-8
/// "ProductName" + Tetra-only characters that single-byte encode-expand stay under cap).
/// </summary>
public sealed record ImportFileRequest
{
    /// <summary>The original file name (posels.txt, products_import.json, …). Used to decide
    /// file type + welcome-package. Length-bounded to avoid header attacks.</summary>
    [Required]
    [StringLength(200, MinimumLength = 1)]
    public string FileName { get; init; } = string.Empty;

    /// <summary>Base64-encoded file bytes.</summary>
    [Required]
    [StringLength(700_000, MinimumLength = 4)]
    public string ContentBase64 { get; init; } = string.Empty;

    /// <summary>
    /// Optional client-computed SHA-256 of the source bytes (hex, lowercase). Service stores
    /// it on the result envelope so the UI / operator log can verify the upload arrived intact.
    /// </summary>
    [StringLength(64)]
    public string? ExpectedSha256 { get; init; }

    /// <summary>When true, parser tolerates malformed lines (counts them as errors but keeps
    /// processing). Default false → fail on the first parse error.</summary>
    public bool SkipErrors { get; init; }
}
