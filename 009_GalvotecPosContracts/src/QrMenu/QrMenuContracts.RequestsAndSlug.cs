/*
 * Defines the QR menu's request and response shapes and its slug rules. The request records carry
 * DataAnnotations limits that a validator checks before use. QrMenuSlug turns free text into a
 * lowercase ASCII slug with single dashes, checks that a slug is well formed, and checks it
 * against a reserved list. Normalize can still return a string that IsValid rejects, such as one
 * shorter than three characters.
 */
using Galvotec.Pos.Contracts.Common;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuProductRequest
{
    [StringLength(100)] public string? NameEn { get; init; }
    [StringLength(500)] public string? DescriptionEn { get; init; }
    [StringLength(500)] public string? Ingredients { get; init; }
    [StringLength(500)] public string? IngredientsEn { get; init; }
    [CountRange(0, 14)] public List<string> Allergens { get; init; } = [];
    [CountRange(0, 10)] public List<string> DietTags { get; init; } = [];
    [Range(0, 5000)] public int? Calories { get; init; }
    [Range(0d, 1000d)] public decimal? Protein { get; init; }
    [Range(0d, 1000d)] public decimal? Carbs { get; init; }
    [Range(0d, 1000d)] public decimal? Fat { get; init; }
    [Range(1d, 5000d)] public decimal? ServingGrams { get; init; }
    public bool SoldOut { get; init; }
    public bool Hidden { get; init; }
    public bool Featured { get; init; }
}

public sealed record QrMenuSoldOutRequest
{
    public bool SoldOut { get; init; }
}

public sealed record QrMenuImageUploadRequest
{
    public const int MaxBytes = 300 * 1024;
    public const int MaxSide = 1600;
    [Required, RegularExpression("^image/(png|jpeg|webp)$")]
    public string ContentType { get; init; } = "image/jpeg";
    /// <summary>
    /// MaxBytes * 4 / 3 = 307200 * 4 / 3 = 409600 characters, since Base64 writes every 3 bytes as
    /// 4 characters; this roughly caps the decoded image at MaxBytes.
    /// </summary>
    [Required, StringLength(MaxBytes * 4 / 3, MinimumLength = 16)]
    public string Base64 { get; init; } = string.Empty;
}

public sealed record QrMenuTableQrDto(Guid TableId, string TableName, string AreaName, string Code, string Url, bool Passive = false);

public sealed record QrMenuSlugCheckDto(string Slug, bool Valid, bool? Available, string Message, string Suggestion);

public static partial class QrMenuSlug
{
    /// <summary>
    /// The slug starts and ends with a letter or digit and has 1 to 46 characters between them, so
    /// it is 3 to 48 characters long.
    /// </summary>
    public const string Pattern = "^[a-z0-9](?:[a-z0-9-]{1,46})[a-z0-9]$";

    [System.Text.RegularExpressions.GeneratedRegex(Pattern)]
    private static partial System.Text.RegularExpressions.Regex Valid();

    /// <summary>
    /// The pattern alone allows "--" in the middle, so consecutive dashes are rejected here.
    /// </summary>
    public static bool IsValid(string? slug) => slug is not null && Valid().IsMatch(slug) && !slug.Contains("--", System.StringComparison.Ordinal);

    public static bool IsReserved(string slug) => Reserved.Contains(slug);

    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        var tr = new System.Text.StringBuilder(input.Length);
        foreach (var c in input)
            tr.Append(c switch
            {
                'Ç' or 'ç' => 'c',
                'Ğ' or 'ğ' => 'g',
                'I' or 'İ' or 'ı' => 'i',
                'Ö' or 'ö' => 'o',
                'Ş' or 'ş' => 's',
                'Ü' or 'ü' => 'u',
                _ => char.ToLowerInvariant(c),
            });
        // FormD splits accented letters into a base letter plus combining marks, and the loop
        // drops those marks, so "é" becomes "e".
        var decomposed = tr.ToString().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposed.Length);
        var dash = false;
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) is System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            // Any run of other characters becomes one dash, and none is added at the start. For
            // example, "Café Ölçü!" gives "cafe-olcu-", which is then trimmed to "cafe-olcu".
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) { sb.Append(ch); dash = false; }
            else if (!dash && sb.Length > 0) { sb.Append('-'); dash = true; }
        }
        var slug = sb.ToString().Trim('-');
        // After the cut at 48 characters a dash may be left at the end, so it is trimmed again and
        // the result can be shorter than 48.
        if (slug.Length > 48) slug = slug[..48].TrimEnd('-');
        return slug;
    }

    /// <summary>
    /// Ordinal comparison matches exact lowercase only, so IsReserved expects an already normalized
    /// slug.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "api", "admin", "img", "images", "static", "assets", "_next", "health", "lokmo", "galvotec",
        "menu", "menuler", "qr", "panel", "giris", "kayit", "hesap", "destek", "yardim", "iletisim",
        "kvkk", "gizlilik", "cerez", "robots-txt", "sitemap", "favicon", "demo-yonetim", "www"
    };
}
