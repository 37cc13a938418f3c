/*
 * Rejects requests whose declared body size exceeds a per-route cap, then registers a callback
 * that sets security headers just before each response starts. POSTs to the sync bootstrap,
 * changes and outbox routes get their own fixed caps, and every other request uses the configured
 * MaxRequestBodyBytes. An oversized request throws RequestTooLargeException and never reaches the
 * next middleware.
 */
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Security;

/// <summary>HTTP güvenlik başlıkları + gövde boyutu sınırları.</summary>
public sealed class SecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;
    private readonly long _maxRequestBodyBytes;

    public SecurityHeadersMiddleware(RequestDelegate next,
        IOptions<SecurityOptions> options)
    {
        _next = next;
        _maxRequestBodyBytes = options.Value.MaxRequestBodyBytes;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Only POSTs whose path matches exactly, ignoring case, get a route cap, so a GET to the
        // bootstrap path falls back to the configured limit.
        var limit = IsBootstrap(context.Request) ? 2147483648L
            : IsChanges(context.Request) ? 52428801L
            : IsOutbox(context.Request) ? 104857601L : _maxRequestBodyBytes;
        // Only a declared Content-Length is checked, so a body sent without one passes here. The
        // comparison is strict, so a body exactly at the limit is accepted.
        if (context.Request.ContentLength is { } contentLength && contentLength > limit)
        {
            throw new RequestTooLargeException();
        }

        // Headers are set in OnStarting so they also apply to responses written by later
        // middleware, with the context handed in as state and cast back.
        context.Response.OnStarting(s =>
        {
            var http = (HttpContext)s;
            var headers = http.Response.Headers;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "DENY";
            headers["Referrer-Policy"] = "no-referrer";
            headers["Content-Security-Policy"] = Galvotec.Pos.Server.Endpoints.KioskWebEndpoints.IsKioskWeb(http.Request.Path)
                ? Galvotec.Pos.Server.Endpoints.KioskWebEndpoints.ContentSecurityPolicy(http.Request)
                : "default-src 'none'; frame-ancestors 'none'";
            headers["Cache-Control"] = Galvotec.Pos.Server.Endpoints.KioskWebEndpoints.IsProbe(http.Request.Path)
                ? "no-store"
                : "no-store, max-age=0";
            headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";
            // An endpoint that already set its own Cross-Origin-Resource-Policy keeps it.
            if (!headers.ContainsKey("Cross-Origin-Resource-Policy"))
            {
                headers["Cross-Origin-Resource-Policy"] = "same-origin";
            }

            headers.Remove("Server");
            headers.Remove("X-Powered-By");
            return Task.CompletedTask;
        }, context);

        await _next(context);
    }

    private static bool IsBootstrap(HttpRequest request)
    {
        return HttpMethods.IsPost(request.Method) && request.Path.Equals("/api/v1/sync/bootstrap", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsChanges(HttpRequest request)
    {
        return HttpMethods.IsPost(request.Method) && request.Path.Equals("/api/v1/sync/changes", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOutbox(HttpRequest request)
    {
        return HttpMethods.IsPost(request.Method) && request.Path.Equals("/api/v1/sync/outbox", StringComparison.OrdinalIgnoreCase);
    }
}
