using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Base64 body for uploading a product image.
/// </summary>
public sealed record ProductImageUploadRequest
{
    /// <summary>
    /// Only png, jpeg or webp types match.
    /// </summary>
    [Required]
    [RegularExpression("^image/(png|jpeg|webp)$")]
    public string ContentType { get; init; } = "image/png";

    /// <summary>
    /// Base64 packs 3 bytes into 4 characters, so 87,400 characters decode to at most 65,550 bytes.
    /// </summary>
    [Required, StringLength(87_400, MinimumLength = 16)]
    public string Base64 { get; init; } = string.Empty;
}
