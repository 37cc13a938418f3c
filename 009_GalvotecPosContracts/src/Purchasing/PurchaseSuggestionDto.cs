namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Пояснительная часть расчёта предложения закупки: всё, чем сервер обосновал
/// рекомендованное количество, — окна в календарных днях, прогноз спроса, страховой запас,
/// округление до упаковки и ярлыки достоверности. Это прозрачность для оператора, а не
/// входной параметр.
/// </summary>
/// <param name="CoverageDays">Окно покрытия в днях — из настроек заказа товара
/// (<see cref="ProductDto.CoverageOrderDays"/>) или запасного умолчания
/// (<c>PurchaseSpikeRhythm.DefaultCoverageDays</c>) — за сколько дней вперёд
/// подбираем поставку.</param>
/// <param name="LeadTimeDays">Срок поставки (дней) — из агентского договора; 0, если
/// подразделение без поставщика или договор без срока.</param>
/// <param name="ReviewDays">Период проверки (дней) — из
/// <c>ProductOrderingConfig.DefaultReviewPeriodDays</c>.</param>
/// <param name="RhythmDays">Ритм поставок (медиана промежутков между приходами).</param>
/// <param name="Need">Потребность = прогноз × (окно + срок поставки).</param>
/// <param name="SafetyStock">Страховой запас σ × √(срок поставки + период проверки).</param>
/// <param name="RawQuantity">Потребность + запас − остаток, ≥ 0 — до округления до
/// упаковки.</param>
/// <param name="SuggestedQuantity">Округлённая до шага упаковки величина в базовых
/// единицах — величина заказа.</param>
/// <param name="SuggestedPacks">Предложенное число упаковок.</param>
/// <param name="PackConversionId"><c>product_conversion</c>, соответствующая
/// <paramref name="SuggestedPacks"/>.</param>
/// <param name="PackLabel">Подпись упаковки для UI (<c>"короб × 6"</c>); null —
/// не рисовать.</param>
/// <param name="PackFactor">Фактор упаковки.</param>
/// <param name="Confidence">Достоверность прогноза.</param>
/// <param name="Notes">Пометки о возможных проблемах в истории.</param>
/// <param name="Reason">Строка причины — формирует сервер; клиент не конструирует и
/// не локализует.</param>
/// <param name="EstimatedUnitCost">Цена за базовую единицу для предпросмотра стоимости.</param>
/// <param name="EstimatedNetTotal">Стоимость строки до НДС по оценочной цене.</param>
public sealed record PurchaseSuggestionDto(
    int CoverageDays,
    int LeadTimeDays,
    int ReviewDays,
    decimal? RhythmDays,
    decimal Need,
    decimal SafetyStock,
    decimal RawQuantity,
    decimal SuggestedQuantity,
    decimal? SuggestedPacks,
    Guid? PackConversionId,
    string? PackLabel,
    decimal? PackFactor,
    ForecastConfidence Confidence,
    IReadOnlyList<ForecastNote> Notes,
    string Reason,
    decimal? EstimatedUnitCost,
    decimal? EstimatedNetTotal);
