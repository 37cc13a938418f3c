namespace Galvotec.Pos.Contracts.Insights;

/// <summary>
/// Dükkandan Kod16Backend'e: biye kodu üretim isteği (11.A.13) — baristanın
/// Insights ekranında "Kod üret"e basması. <see cref="RequestedBy"/>
/// header'dan gelir; yoksa <c>local</c>.
/// </summary>
public sealed record InsightsLinkCodeRequest
{
    /// <summary>
    /// Null when the request header is absent; the summary above gives local as the fallback in
    /// that case, so null here does not mean an unknown or rejected requester.
    /// </summary>
    public string? RequestedBy { get; init; }
}

/// <summary>
/// Üretilen biye kodu + son geçerlilik (1 saat, tek kullanımlık). Insights
/// ekranı <see cref="FormattedCode"/>'u büyük harf + boşlu ile gösterip
/// okutur (backend normalize eder).
/// </summary>
public sealed record InsightsLinkCodeDto(string Code, string FormattedCode, DateTimeOffset ExpiresAt);
