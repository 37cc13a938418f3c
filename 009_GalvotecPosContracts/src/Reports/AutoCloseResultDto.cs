using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// Otomatik gün kapatma sonucu: kapatılan günler, sayılmamış kasa oturumu
/// sayısı, varsa engel kodu ve mesajı, işlem zamanı.
/// </summary>
public sealed record AutoCloseResultDto(
    IReadOnlyList<DateOnly> ClosedDays,
    int UncountedSessionCount,
    string? BlockedCode,
    string? Message,
    DateTimeOffset At);
