using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Kat kopyalama: kaynak katın tüm masalarını yeni bir kat altına çoğaltır.
/// </summary>
public sealed record CopyAreaRequest
{
    /// <summary>Yeni kat adı.</summary>
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>Opsiyonel isim öneki (örn. "Bahçe"); verilirse tüm masa adları bununla değiştirilir.</summary>
    [StringLength(20)]
    public string? Prefix { get; init; }
}
