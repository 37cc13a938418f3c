using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Bir masayı rezerve etme isteği.
/// </summary>
public sealed record ReserveTableRequest
{
    /// <summary>
    /// Rezervasyon notu. Müşteri adı, telefon, vs. için serbest metin.
    /// Maksimum 200 karakter.
    /// </summary>
    [StringLength(200)]
    public string? Note { get; init; }
}
