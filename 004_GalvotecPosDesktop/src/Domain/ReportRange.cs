using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Stok raporlarının tarih aralığı: başlangıç bitişten sonra olamaz ve aralık en çok 93 gündür
/// (sunucunun stok hareketi sorgusunun sınırı).
/// </summary>
public static class ReportRange
{
    public const int MaxDays = 93;

    /// <summary>Hata metni; aralık geçerliyse null.</summary>
    public static string? Validate(DateOnly from, DateOnly to) =>
        from > to ? Strings.StkRpt_RangeOrder
        : to.DayNumber - from.DayNumber > MaxDays ? string.Format(Strings.StkRpt_RangeTooLong, MaxDays)
        : null;
}
