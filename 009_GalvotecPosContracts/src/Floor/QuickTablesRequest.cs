using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Hızlı masa oluşturma: tek bir katın altına N tane masa toplu eklenir.
/// </summary>
public sealed record QuickTablesRequest
{
    /// <summary>
    /// Hedef kat. Doluysa mevcut kata ekler; boşsa <see cref="AreaName"/>
    /// doldurulmalı ve yeni kat oluşturulur.
    /// </summary>
    public Guid? AreaId { get; init; }

    /// <summary>Yeni kat adı. <see cref="AreaId"/> doluysa yok sayılır.</summary>
    [StringLength(60)]
    public string? AreaName { get; init; }

    /// <summary>Eklenecek masa sayısı.</summary>
    [Range(1, 200)]
    public int TableCount { get; init; } = 10;

    /// <summary>Başlangıç numarası (örn. 1 → 1, 2, 3...).</summary>
    [Range(0, 99999)]
    public int StartNumber { get; init; } = 1;

    /// <summary>Opsiyonel isim öneki (örn. "Bahçe").</summary>
    [StringLength(20)]
    public string? Prefix { get; init; }

    /// <summary>Her masanın varsayılan kapasitesi.</summary>
    [Range(1, 99)]
    public int Capacity { get; init; } = 4;
}
