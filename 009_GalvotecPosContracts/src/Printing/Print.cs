using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Printing;

/// <summary>Печатное задание.</summary>
public sealed record PrintJobDto(
    Guid Id,
    long Sequence,
    string PrinterName,
    string Description,
    PrintJobStatus Status,
    int Attempts,
    DateTimeOffset CreatedAt,
    DateTimeOffset NextAttemptAt,
    DateTimeOffset? PrintedAt,
    string? LastError);

/// <summary>Предпросмотр задания печати: тот текст, что ушёл бы на принтер (P_PrintPreview).</summary>
public sealed record PrintPreviewDto(
    Guid JobId,
    string PrinterName,
    string Description,
    DateTimeOffset CreatedAt,
    string Text);

/// <summary>Запрос тестовой печати (P_PrintTest): готовый текст на выбранный принтер.</summary>
public sealed record TestPrintRequest
{
    /// <summary>Имя принтера: из списка DirectIo или "[USB] &lt;порт&gt; (&lt;производитель&gt;)".</summary>
    [Required, StringLength(40, MinimumLength = 1)]
    public string PrinterName { get; init; } = string.Empty;

    /// <summary>Вид: обычная, шрифтами, кассовый символ.</summary>
    [EnumDataType(typeof(PrintTestKind))]
    public PrintTestKind Kind { get; init; } = PrintTestKind.Plain;
}

/// <summary>Найденный принтер: DirectIo-устройство (COM/LPT/virtual) или USB-принтер Windows.</summary>
public sealed record DiscoveredPrinterDto(
    PrinterTransportKind Transport,
    string DisplayName,
    string? WindowsPrinterName,
    string? Host,
    int Port);

/// <summary>
/// Итог сканирования принтеров:
/// P_ScanPrinters.
/// </summary>
public sealed record PrinterScanResultDto(List<DiscoveredPrinterDto> Printers);

/// <summary>
/// Запрос проверки печати: тестовый текст на принтер БЕЗ ссылки на рабочее
/// задание. Нужен вкладке «Принтеры» (настройка при онбординге), когда
/// текущего задания на печать ещё нет.
/// </summary>
public sealed record PrinterProbeRequest
{
    /// <summary>Принтер из схемы устройств.</summary>
    [Required]
    public PrinterDefinitionDto Printer { get; init; } = new();

    /// <summary>Подпись тестовой печати.</summary>
    [Required, StringLength(40, MinimumLength = 1)]
    public string Label { get; init; } = string.Empty;

    /// <summary>Обычная, шрифтовая или командная проверка.</summary>
    [EnumDataType(typeof(PrintTestKind))]
    public PrintTestKind Kind { get; init; } = PrintTestKind.Plain;
}
