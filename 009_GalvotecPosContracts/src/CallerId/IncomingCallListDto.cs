namespace Galvotec.Pos.Contracts.CallerId;

/// <summary>
/// Server → istemci: gelen arama kayıtlarının listesi ve cevapsız arama sayısı.
/// </summary>
public sealed record IncomingCallListDto(List<IncomingCallDto> Items, int MissedCount);
