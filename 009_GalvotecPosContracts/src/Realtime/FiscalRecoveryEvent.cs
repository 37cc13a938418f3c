namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Bekleyen (kurtarılması gereken) fiş için terminallere itilen özet event.
/// Adisyonun sipariş no/masa bilgisi ve varsa kart satışının onay kodu ile
/// maskeli kart numarası taşınır.
/// </summary>
public sealed record FiscalRecoveryEvent(
    Guid OrderId,
    int OrderNo,
    string? TableName,
    string Message,
    string? CardAuthCode,
    string? CardMaskedPan,
    DateTimeOffset At);
