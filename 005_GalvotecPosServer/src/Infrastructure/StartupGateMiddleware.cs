/*
 * Holds back every HTTP request with a 503 until the shared startup state reports ready, then
 * passes requests straight through. While not ready, it sets Retry-After and no-store, and the
 * body depends on the path: the operation-status endpoint gets a JSON snapshot of the startup
 * phase, and any other path gets problem details whose code reflects whether startup failed.
 */
using Galvotec.Pos.Contracts;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Açılış henüz tamamlanmadıysa gelen istekler bu orta katmanda 503 (Retry-After + no-store) ile
/// durdurulur: /api/operation-status faz bilgisini JSON olarak, diğer istekler problem details
/// olarak döner; sayfalar aynı kodu okuyup loading durumu gösterebilir.
/// </summary>
public sealed class StartupGateMiddleware
{
    private readonly RequestDelegate next;
    private readonly ServerStartupState state;
    private readonly IOptions<StartupOptions> options;

    public StartupGateMiddleware(RequestDelegate next, ServerStartupState state, IOptions<StartupOptions> options)
    {
        this.next = next; this.state = state; this.options = options;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // Once ready, nothing below runs and the request continues down the pipeline untouched.
        if (state.IsReady)
            return this.next(context);

        StartupPhase phase = state.Phase;
        // Clamped so a configured 0 or negative value still sends "Retry-After: 1".
        int retryAfter = Math.Max(1, options.Value.RetryAfterSeconds);
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        // HTTP semantiği: Retry-After delta-saniye olarak yazılır.
        context.Response.Headers.RetryAfter = retryAfter.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Keeps caches from storing the 503, so it is not replayed after startup finishes.
        context.Response.Headers.CacheControl = "no-store";

        // Segment match: "/api/operation-status/x" qualifies, "/api/operation-statusx" does not.
        if (context.Request.Path.StartsWithSegments(new PathString("/api/operation-status")))
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            // A failed phase reports "maintenance" with db_unavailable; any other phase reports
            // "loading" with the state's own error code, which legacyErrorCode always carries
            // unchanged.
            return context.Response.WriteAsJsonAsync(new
            {
                phase = phase == StartupPhase.Failed ? "maintenance" : "loading",
                phaseCode = ServerStartupState.PhaseName(phase),
                errorCode = phase == StartupPhase.Failed ? "db_unavailable" : state.ErrorCode,
                legacyErrorCode = state.ErrorCode,
                serverVersion = ServerVersion.Informational,
                elapsedSeconds = Math.Round(state.ElapsedSeconds, 1),
                retryAfterSeconds = retryAfter,
                noticeCode = state.Notice?.Code,
                noticeMessage = state.Notice?.Message
            });
        }

        // Açılış henüz bitmedi — hata durumunda db_unavailable, aksi halde geçici 503 kodu.
        string code = phase == StartupPhase.Failed ? "db_unavailable" : "temporary_503";
        var pd = PosExceptionHandler.ProblemFor(code, Galvotec.Pos.Core.Common.DomainMessages.Get(code));
        pd.Instance = context.Request.Path;
        pd.TraceId = context.TraceIdentifier;
        return context.Response.WriteAsJsonAsync(pd, PosJson.Options, "application/problem+json");
    }
}
