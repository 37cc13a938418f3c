using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Toplu fiyat değiştirme isteği. Sadece <see cref="CategoryId"/> veya
/// <see cref="ProductIds"/> dolu ise uygulanır; ikisi de dolu olmamalı.
/// </summary>
public sealed record PriceChangeRequest
{
    /// <summary>Belirli bir kategorideki ürünleri etkile.</summary>
    public Guid? CategoryId { get; init; }

    /// <summary>Belirli product ID'lerini etkile (multi-select).</summary>
    [CountRange(minimum: 0, maximum: 2_000)]
    public List<Guid> ProductIds { get; init; } = new();

    /// <summary>
    /// Yüzdesel ayar. Pozitif = zam, negatif = indirim. -90 ile 300 arası kabul.
    /// Aralık dışı hata dön — kullanıcı "ne kadar zam?" diye
    /// bilirken sessizce 1000x yapmaksa muhtemelen hata. 422 doğru kanal.
    /// </summary>
    [Range(-90, 300)]
    public decimal Percent { get; init; }

    /// <summary>
    /// Yuvarlama basamağı. 0 = yuvarlamadan kuruş halinde bırak; 1 = 1 TL'ye, 5 = 5 TL'ye,
    /// 10 = 10 TL'ye yuvarla.
    /// </summary>
    [Range(0, 100)]
    public decimal RoundTo { get; init; }

    /// <summary>Pasif (IsActive=false) ürünleri de etkile — default false.</summary>
    public bool IncludeInactive { get; init; }
}

/// <summary>
/// Both prices are returned so a caller can show or undo each change per product.
/// </summary>
public sealed record PriceChangeLineDto(
    Guid ProductId,
    string Name,
    decimal OldPrice,
    decimal NewPrice);

/// <summary>
/// Updated is a count of its own and need not equal Lines.Count.
/// </summary>
public sealed record PriceChangeResultDto(
    int Updated,
    IReadOnlyList<PriceChangeLineDto> Lines);
