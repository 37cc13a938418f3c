namespace Galvotec.Pos.Contracts.Insights;

/// <summary>
/// Insights'tan JWT'li alındı yanıtı (gün kapanış VE gün snapshot'ı aynı
/// rasyonel; parça 6/7). Outcome'lar: <c>accepted</c> / <c>duplicate</c> /
/// <c>rejected</c> — dükkanda yalnız <c>rejected</c> fiscal escrow'u
/// ilerletmez (pending kaydı kalır; DayReportHash değişmezliği sayesinde
/// rejected→accepted harness'siz kurtarılır, 11.A.18).
/// </summary>
public sealed record InsightsIngestResult(string Outcome, DateTimeOffset ServerTime);
