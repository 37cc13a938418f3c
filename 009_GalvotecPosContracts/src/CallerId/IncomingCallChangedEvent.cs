namespace Galvotec.Pos.Contracts.CallerId;

/// <summary>
/// Server → istemci: tek bir gelen-arama kaydının durumu değişti — kaydın id'si,
/// yeni durumu, bağlı sipariş id'si ve değişim zamanını taşır.
/// </summary>
public sealed record IncomingCallChangedEvent(Guid Id, IncomingCallStatus Status, Guid? OrderId, DateTimeOffset At);
