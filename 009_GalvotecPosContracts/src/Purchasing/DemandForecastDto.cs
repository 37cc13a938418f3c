namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Разбор дневного прогноза спроса в пояснительной части
/// <see cref="PurchaseSuggestionDto"/>.
/// </summary>
/// <param name="DailyDemand">Дневной спрос, лежащий в основе прогноза.</param>
/// <param name="DailyStdDev">Стандартное отклонение дневного спроса; null — недостаточно
/// данных для расчёта.</param>
/// <param name="WeekdayFactors">Множители по дням недели; содержательны только при
/// <c>WeekdayApplied == true</c>.</param>
/// <param name="WeekdayApplied">Множители по дням недели реально применены.</param>
/// <param name="SeasonFactorAhead">Сезонный множитель предстоящего окна покрытия; null при
/// неопределённом или почти нулевом базовом спросе.</param>
/// <param name="SeasonFactorRecent">Сезонный множитель недавнего окна; null при
/// неопределённом или почти нулевом базовом спросе.</param>
/// <param name="SeasonMultiplier">Итоговый сезонный множитель прогноза; нейтральный 1.0,
/// если поправка не применена.</param>
/// <param name="SeasonApplied">Сезонный множитель реально применён.</param>
/// <param name="ClippedDays">Дни, выделенные в пики (всплески); 0, если выделения нет.</param>
/// <param name="HistoryDays">Длина истории в днях.</param>
public sealed record DemandForecastDto(
    decimal DailyDemand,
    decimal? DailyStdDev,
    IReadOnlyList<decimal> WeekdayFactors,
    bool WeekdayApplied,
    decimal? SeasonFactorAhead,
    decimal? SeasonFactorRecent,
    decimal SeasonMultiplier,
    bool SeasonApplied,
    int ClippedDays,
    int HistoryDays);
