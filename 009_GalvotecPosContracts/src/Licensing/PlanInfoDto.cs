using System;

namespace Galvotec.Pos.Contracts.Licensing;

/// <param name="Banner"> PLAN-UPGRADE: текст баннера/модала при превышении мягкого лимита заказов (null — нет). </param>
/// <param name="BannerLevel"> "evening" (19–22 — мягкий модал) / "morning" (после 22 — HardLimitCard); null — не превышен лимит. </param>
/// <param name="FullAccessUntil"> PLAN-TRIAL: до какого момента действует trial-Profi (UTC). null — лицензия не trial / trial завершён. </param>
/// <param name="FullAccessDaysLeft"> PLAN-TRIAL: дней до конца trial-Profi. null — лицензия не trial / trial завершён. </param>
public sealed record PlanInfoDto(
    string Plan,
    string DisplayName,
    int MaxProducts,
    int MonthlyOrderSoftLimit,
    int ReportHistoryDays,
    int CloudBackupIntervalDays,
    bool QrMenuBasic,
    int? ProductCount = null,
    int? OrdersThisMonth = null,
    bool OrderLimitExceeded = false,
    string? Notice = null,
    string? Stage = null,
    int MonthlyOrderLimit = 0,
    int OrderWarnAt = 0,
    bool HardLimitActive = false,
    bool OrderLimitReached = false,
    bool OrderWarn = false,
    int? MaxPrinters = null,
    DateTime? FullAccessUntil = null,
    int? FullAccessDaysLeft = null,
    DateTime? OrderLimitHardFrom = null,
    DateTime? NextReset = null,
    string? Banner = null,
    string? BannerLevel = null);
