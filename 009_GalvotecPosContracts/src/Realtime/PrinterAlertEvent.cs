namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Bir yazıcı işinin yazdırılamaması veya yazıcıya erişilememesi durumunda
/// terminallere itilen uyarı event'i. <c>Kind</c> uyarının türünü, <c>PendingJobs</c>
/// yazıcıda bekleyen iş sayısını taşır.
/// </summary>
public sealed record PrinterAlertEvent(
    string PrinterName,
    string Kind,
    string? JobDescription,
    int Attempts,
    string? Error,
    int PendingJobs,
    DateTimeOffset At,
    // Bu alarmın gitmesi gereken terminal rolleri ("Waiter"/"Cook"/...).
    IReadOnlyList<string>? Roles = null);
