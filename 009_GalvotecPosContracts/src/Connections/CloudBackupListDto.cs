namespace Galvotec.Pos.Contracts.Connections;

/// <summary>Список облачных бэкапов с занятым объёмом, квотой и политикой хранения.</summary>
public sealed record CloudBackupListDto(
    IReadOnlyList<CloudBackupItemDto> Items,
    long UsedBytes,
    long QuotaBytes,
    string Plan,
    int? KeepDaily,
    int? KeepWeekly);
