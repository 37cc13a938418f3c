using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Upload/Gorsel degistir: icerik turu + base64 + opsiyonel onizleme thumbnail'i.
/// </summary>
public sealed record QrMenuCategoryImageRequest
{
    [Required]
    [RegularExpression("^image/(png|jpeg|webp)$")]
    public string ContentType { get; init; } = "image/jpeg";

    /// <summary>
    /// The limit counts base64 characters, not decoded bytes: 409600 characters decode to at most
    /// 307200 bytes.
    /// </summary>
    [Required]
    [StringLength(409600, MinimumLength = 16)]
    public string Base64 { get; init; } = string.Empty;

    /// <summary>
    /// Opsiyonel; yoksa kategori gorseli yine kaydedilir.
    /// </summary>
    [RegularExpression("^image/(png|jpeg|webp)$")]
    public string? ThumbContentType { get; init; }

    /// <summary>
    /// Counted in base64 characters: 90000 decode to at most 67500 bytes. Null passes, like the
    /// content type.
    /// </summary>
    [StringLength(90000)]
    public string? ThumbBase64 { get; init; }
}
