namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Agregat u prozoru: količina, broj dostupnih dana i prosek. <paramref name="ObservedDays"/> je
/// broj dana koji je zaista dostupan u prozoru — ako je izabrani prozor dalji od raspoloživog
/// izvora, to se vidi kao manji broj od <paramref name="Days"/>.
/// <paramref name="Total"/> je zbir tri poslovne vrste potrošnje. <paramref name="DailyAverage"/> je
/// Total/<paramref name="ObservedDays"/>.
/// </summary>
public sealed record ConsumptionWindowDto(
    int Days,
    int ObservedDays,
    decimal Sales,
    decimal Comp,
    decimal Waste,
    decimal Total,
    decimal DailyAverage);

/// <summary>
/// Jedan dan u dnevniku potrošnje artikla. Svaka stavka nosi dan, tri komponente potrošnje,
/// njihov zbir i prethodnu godinu na isti datum (null kad prethodna godina nije poznata, da UI
/// zna razliku između nule i nepoznatog).
/// </summary>
public sealed record ConsumptionPointDto(
    DateOnly Date,
    decimal Sales,
    decimal Comp,
    decimal Waste,
    decimal Total,
    bool Observed,
    decimal? LastYearTotal);
