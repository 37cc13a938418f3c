using System;

namespace Galvotec.Pos.Contracts.Licensing;

/// <param name="Legacy">
/// true только для бессрочных ключей (no_expiry / special — <c>expires_at</c> отсутствует):
/// режим обратной совместимости → клиент показывает GiftMessage, без обратного отсчёта.
/// С.4: для special — <c>ExpiryDate=null</c> И <c>DaysLeft=null</c>.
/// </param>
/// <param name="Basis">Источник срока PRIME (Р.3): "subscription_cycle" / "trial" / "legacy" — one_time. С.4: "special" — special_cycle_days.</param>
/// <param name="Until">Плавающая hard_until для non-legacy; фиксированная expires_at для legacy; null для special.</param>
/// <param name="Devices">Т.7: число заакуренных РЕАЛЬНЫЙ фискальных устройств (0/1/2).</param>
/// <param name="EDocument">П.10 (ех-meta.e_document): заявленный регистрантом режим СВО — "yes" (электронный документ, ККТ 29/30) / "no" (чек на месте, ККТ 26/27/28) / null. Берётся со срез-эндпоинта as-is БЕЗ выведения «факт сбора» (47-V: уже собранное закрывать НЕЛЬЗЯ). Клиентский барьер SvoGate: e_document!=yes ⇒ закрывать ФН нельзя.</param>
/// <param name="Message">П.10: один фиксированный текст под CTA «Подключить фискальный регистратор» (при Closed=true; UI не трактует его, только показывает).</param>
/// <param name="Warning">П.10 (Вариант B, усилен): НЕ null ТОЛЬКО когда подключенному устройству нельзя закрывать ФН (e_document != yes / неоднозначность / ошибка срез) — «Регистратор подключён, но заведён не как для СВО…». Во всех allow-случаях — null.</param>
/// <param name="Device">П.10: read-only сводка ФАКТИЧЕСКОГО состояния подключённого устройства (analogous fiscal_sparka), для user-facing ошибок клиента. НЕ источник гейта/allow — только справка; null ⇒ нет заакуренного устройства (больше НЕ маркер «регистратор не подключён» — тот идёт по Closed+EDocument+Warning).</param>
public sealed record FiscalLinkDto(
    bool Closed,
    bool Legacy,
    string? Basis,
    DateTime? Until,
    int Devices,
    string? EDocument,
    string? Message,
    string? Warning = null,
    FiscalDeviceDto? Device = null);
