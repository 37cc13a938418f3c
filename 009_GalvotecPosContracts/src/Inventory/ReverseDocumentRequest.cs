using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// Bir evrakı iptal etmek (geri almak) için gövde. Sebep zorunlu — evrak
/// geçmişinde denetim izi olarak tutulur.
/// </summary>
public sealed record ReverseDocumentRequest
{
    /// <summary>
    /// Required rejects a missing or null reason; StringLength then demands 3 to 200 characters.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 3)]
    public string Reason { get; init; } = string.Empty;
}
