using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Süreye göre ücretlendirme kuralı — geçen süre birimlere bölünür, toleransı aşan kısmi birim
/// tam birim sayılır ve en az <see cref="MinimumUnits"/> birim faturalanır.
/// </summary>
/// <param name="UnitMinutes">Birim süre (dakika); ör. 60 (saat), 30 (yarım saat), 15.</param>
/// <param name="ToleranceMinutes">Kısmi birimde yeni birim sayılmadan aşılabilecek dakika.</param>
/// <param name="MinimumUnits">Faturalanan en az birim sayısı.</param>
public sealed record TimeChargeRule(int UnitMinutes, int ToleranceMinutes, int MinimumUnits)
{
    /// <summary>Varsayılan birim: saat.</summary>
    public const int DefaultUnitMinutes = 60;

    public void Validate()
    {
        // Unit must be from 5 minutes to one day.
        if (UnitMinutes is < 5 or > 24 * 60)
        {
            throw new DomainException("validation_failed");
        }

        // Tolerance must stay below one unit, or a partial unit could never count.
        if (ToleranceMinutes < 0 || ToleranceMinutes >= UnitMinutes)
        {
            throw new DomainException("validation_failed");
        }

        if (MinimumUnits is < 1 or > 24)
        {
            throw new DomainException("validation_failed");
        }
    }

    /// <summary>Kullanılan süre için faturalanan birim sayısı; en az <see cref="MinimumUnits"/>.</summary>
    public int BillableUnits(TimeSpan used)
    {
        // TotalSeconds double olduğundan kayan nokta artıkları birim hesabını bozmasın diye tam saniyeye aşağı yuvarlanır.
        var seconds = (long)Math.Max(0, Math.Floor(used.TotalSeconds));
        var unitSeconds = UnitMinutes * 60L;
        var units = seconds / unitSeconds;
        // Only a remainder strictly beyond the tolerance adds a unit: with 60-minute units and 10
        // tolerance, 70 minutes bills 1, 71 minutes bills 2.
        if (seconds % unitSeconds > ToleranceMinutes * 60L)
        {
            units++;
        }

        // Units are capped at 9999 and raised to MinimumUnits; 0 seconds still bills the minimum.
        return (int)Math.Max(MinimumUnits, Math.Min(units, 9999L));
    }
}
