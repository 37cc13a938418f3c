using System.Collections.Generic;

namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Günlük talep tahmini.
/// </summary>
/// <param name="DailyLevel">Ana günlük talep seviyesi.</param>
/// <param name="DailyStdDev">Günlük talebin standart sapması.</param>
/// <param name="WeekdayFactors">Haftanın günlerine göre talep çarpanları.</param>
/// <param name="WeekdayApplied">Gün çarpanı gerçekten uygulandı</param>
/// <param name="SeasonFactorAhead">Gelecek pencereden ölçülen sezon çarpanı.</param>
/// <param name="SeasonFactorRecent">Son dönemden ölçülen sezon çarpanı.</param>
/// <param name="SeasonApplied">Sezon etkisi gerçekten uygulandı</param>
/// <param name="ClippedDays">Aşırı uç değerler nedeniyle kırpılan gün sayısı.</param>
/// <param name="SeasonMultiplier">Uygulanan final sezon çarpanı</param>
public sealed record DemandForecast(
        decimal DailyLevel,
        decimal? DailyStdDev,
        IReadOnlyList<decimal> WeekdayFactors,
        bool WeekdayApplied,
        decimal? SeasonFactorAhead,
        decimal? SeasonFactorRecent,
        decimal SeasonMultiplier,
        bool SeasonApplied,
        int ClippedDays);
