/*
 * Deduplicates mutating endpoint calls that carry an Idempotency-Key header or an IdempotencyKey
 * argument property. InvokeAsync hashes caller identity, method, route, path and key into a store
 * key, and hashes selected arguments into a fingerprint. Under a per-key lock it replays a stored
 * result, waits on a pending fiscal job, or runs the endpoint and saves a successful outcome.
 * Endpoint code that starts a fiscal job calls MarkFiscalPendingAsync during that run, which reads
 * the scope InvokeAsync put in HttpContext.Items and stores a 202 pending entry. Thrown or
 * rejected runs leave no entry behind.
 */
namespace Galvotec.Pos.Server.Infrastructure;

using System.Net.Mime;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Mutation dedup za Idempotency-Key: prvi poziv izvrsava operaciju i
/// snima rezultat; ponovljeni poziv sa istim key + fingerprint vraca snimljen
/// rezultat bez ponovnog izvrsavanja. Isti key sa drugacijim zahtevom je konflikt.
/// </summary>
public sealed class IdempotencyFilter : IEndpointFilter
{
    /// <summary>
    /// Set to "True" on every replayed response, including results obtained by waiting on a fiscal
    /// job.
    /// </summary>
    public const string ReplayedHeader = "Idempotent-Replayed";

    /// <summary>
    /// HttpContext.Items keys: the scope travels from InvokeAsync to MarkFiscalPendingAsync, and
    /// the fiscal job id travels back.
    /// </summary>
    private const string ScopeKeyItem = "galvotec.idempotency.scope";
    private const string FiscalJobItem = "galvotec.idempotency.fiscal-job";

    /// <summary>
    /// Static, so it is shared by all requests in the process; requests with the same store key run
    /// the read, execute and save steps one at a time.
    /// </summary>
    private static readonly OrderLocks<string> s_scopeLocks = new();

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        // Replaces handler-bound cancellation tokens with None, so a request abort cannot cancel
        // the mutation once the handler is running.
        StripCancellation(context);

        string? key = http.Request.Headers[PosApi.IdempotencyKeyHeader];
        if (string.IsNullOrWhiteSpace(key))
        {
            // fallback: IdempotencyKey iz argumenata endpoint-a
            key = context.Arguments
                .Select(a => a?.GetType().GetProperty("IdempotencyKey")?.GetValue(a) as string)
                .FirstOrDefault(k => !string.IsNullOrWhiteSpace(k))
                ?? string.Empty;
        }

        // Without a key the call passes straight through with no deduplication.
        if (string.IsNullOrWhiteSpace(key)) return await next(context);
        if (key.Length > 100)
        {
            throw new DomainException(ErrorCodes.ValidationFailed);
        }

        bool authenticated = http.User.Identity?.IsAuthenticated == true;
        // Unauthenticated callers all share "anon", so their scopes differ only by method, route,
        // path and key.
        string deviceId = authenticated ? http.User.GetDeviceId().ToString("N") : "anon";
        string userId = authenticated ? http.User.GetUserId().ToString("N") : "anon";
        string route = (http.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? http.Request.Path.Value ?? "";
        // Both route pattern and concrete path are hashed, so /orders/{id} called with ids 1 and 2
        // and the same key gives two different 64-character hex store keys.
        string storeKey = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{deviceId}:{userId}:{http.Request.Method}:{route}:{http.Request.Path.Value}:{key}")));
        string fingerprint = Fingerprint(context.Arguments);

        var store = http.RequestServices.GetRequiredService<IIdempotencyStore>();
        var time = http.RequestServices.GetRequiredService<TimeProvider>();
        var logger = http.RequestServices.GetRequiredService<ILogger<IdempotencyFilter>>();

        // Infinite timeout: waits until the lock is free or the request aborts; the using releases
        // it only at method end, so it covers the handler run, the save and any fiscal wait.
        using var gate = await s_scopeLocks.TryAcquireAsync(storeKey, Timeout.InfiniteTimeSpan, http.RequestAborted);
        var existing = await store.GetAsync(storeKey, time.GetUtcNow(), http.RequestAborted);
        if (existing is not null)
        {
            // Compares the hex fingerprints without early exit; the same key with a different
            // payload is a conflict rather than a replay.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(existing.Fingerprint),
                    Encoding.ASCII.GetBytes(fingerprint)))
            {
                throw new DomainException(ErrorCodes.IdempotencyConflict);
            }
            if (existing.IsFiscalPending)
            {
                return await WaitForFiscalResult(http, store, time, storeKey, existing, logger);
            }
            return Replay(http, existing.StatusCode, existing.ResponseJson);
        }

        // Lets MarkFiscalPendingAsync, called from inside the handler, find this request's store
        // key and fingerprint.
        http.Items[ScopeKeyItem] = new IdempotencyScope(storeKey, fingerprint);
        var executionError = false;
        object? result;
        try
        {
            result = await next(context);
        }
        catch (Exception ex)
        {
            // The exception is held so cleanup can run before it is rethrown.
            result = ex;
            executionError = true;
        }

        // Neuspesno izvrsavanje se ne kesira - klijent sme da ponovi isti key.
        if (executionError && http.Items.ContainsKey(FiscalJobItem))
        {
            // A pending entry already written by MarkFiscalPendingAsync is removed so the key can
            // be retried.
            await RemoveAsync(store, storeKey, logger);
        }
        // Rethrows with the original stack trace.
        if (executionError) ExceptionDispatchInfo.Capture((Exception)result!).Throw();

        Guid? fiscalJobId = http.Items.TryGetValue(FiscalJobItem, out var jobIdObj)
            ? jobIdObj as Guid?
            : null;
        var entry = ToEntry(result);
        // A null entry means an IResult with neither value nor status code, which cannot be
        // replayed.
        if (entry is null || entry.StatusCode >= 400)
        {
            // Odbijeni ishod se ne kesira; pending fiskalni zapis oslobadja key za retry.
            if (fiscalJobId.HasValue)
            {
                await RemoveAsync(store, storeKey, logger);
            }
            return result;
        }
        // A 202 without a fiscal job is returned uncached.
        if (entry.StatusCode == 202 && !fiscalJobId.HasValue)
        {
            return result;
        }
        // Example: 202 with a job keeps the job id so later calls wait on it; 201 clears it so
        // later calls replay directly.
        entry = entry with { Fingerprint = fingerprint, FiscalJobId = entry.StatusCode == 202 ? fiscalJobId : null };

        // Odgovor je vec uspeo, pa greska pri snimanju idempotency zapisa
        // ne sme da ga sruši (replay zastita je best-effort).
        try
        {
            // With a fiscal job, Upsert overwrites the pending entry; otherwise TrySave returns
            // non-null when an entry already exists, which is then kept.
            if (fiscalJobId.HasValue)
            {
                await store.UpsertAsync(storeKey, entry, time.GetUtcNow(), CancellationToken.None);
            }
            else if (await store.TrySaveAsync(storeKey, entry, time.GetUtcNow(), CancellationToken.None) is not null)
            {
                // Logs only the first 12 hex characters of the store key.
                logger.LogWarning(
                    "Idempotency kljuc {KeyPrefix} vec postoji (konkurentni retry) - snimljen rezultat ostaje original.",
                    storeKey[..12]);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Snimanje idempotency zapisa nije uspelo (HTTP odgovor je vec uspesno poslat).");
        }

        return result;
    }

    /// <summary>
    /// Oznacava tekucu mutaciju kao fiskalnu (job id) i upisuje trajni 202
    /// pending odgovor, tako da ponovljeni poziv sa istim key-em ceka ishod posla.
    /// </summary>
    internal static async Task MarkFiscalPendingAsync(HttpContext http, Guid jobId, object pendingBody)
    {
        if (http is null) return;

        // Stored even when no scope exists, so InvokeAsync still sees the job and can clean up.
        http.Items[FiscalJobItem] = jobId;
        if (http.Items.TryGetValue(ScopeKeyItem, out var itemValue)
            && itemValue is IdempotencyScope scopeItem)
        {
            var store = http.RequestServices.GetRequiredService<IIdempotencyStore>();
            var time = http.RequestServices.GetRequiredService<TimeProvider>();

            try
            {
                // The body is serialized with its runtime type, so derived members are kept.
                var pendingEntry = new IdempotencyEntry(
                    scopeItem.Fingerprint,
                    202,
                    JsonSerializer.Serialize(pendingBody, pendingBody.GetType(), PosJson.Options),
                    jobId);
                // Written while the handler is still running; a failure is only logged.
                await store.UpsertAsync(
                    scopeItem.Key, pendingEntry, time.GetUtcNow(),
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                var logger = http.RequestServices.GetRequiredService<ILogger<IdempotencyFilter>>();
                logger.LogWarning(ex,
                    "Idempotency upis trajnog fiscal-pending odgovora nije uspeo (jobId {JobId}) - " +
                    "order record ostaje kao recovery izvor.", jobId);
            }
        }
    }

    /// <summary>
    /// Ponovljeni poziv za fiskalni posao u toku: ceka ishod posla, snima
    /// uspesan ishod za replay, a neuspesan oslobadja key.
    /// </summary>
    private static async Task<object?> WaitForFiscalResult(HttpContext http, IIdempotencyStore storeIn,
        TimeProvider timeIn, string storeKey, IdempotencyEntry entry, ILogger loggerIn)
    {
        var jobs = http.RequestServices.GetRequiredService<FiscalJobRunner>();
        var waitFor = RequestWait.Resolve(http, jobs.Options.SyncWaitSeconds);
        // Blocks up to the resolved wait for the job outcome, or until the request aborts.
        var outcome = await jobs.WaitForResultAsync(entry.FiscalJobId!.Value, waitFor, http.RequestAborted);
        // No outcome within the wait: the stored 202 is replayed so the client can call again.
        if (outcome is null)
        {
            return Replay(http, entry.StatusCode, entry.ResponseJson);
        }
        int? statusCode = outcome.HttpStatus;
        string? json = outcome.Json;
        // An outcome lacking status or JSON becomes problem details, defaulting to
        // ValidationFailed and, if the problem has no status, 500.
        if (statusCode is null || json is null)
        {
            PosProblemDetails problem;
            problem = PosExceptionHandler.ProblemFor(
                outcome.ErrorCode ?? ErrorCodes.ValidationFailed,
                outcome.ErrorMessage ?? "Fiskalni zahtev za ovaj Idempotency-Key je otkazan.");
            statusCode = problem.Status ?? 500;
            json = JsonSerializer.Serialize(problem, PosJson.Options);
        }
        if (statusCode < 400)
        {
            // Stored without a job id, so later replays return it directly without waiting.
            var doneEntry = new IdempotencyEntry(entry.Fingerprint, statusCode.Value, json, null);
            try
            {
                await storeIn.UpsertAsync(storeKey, doneEntry, timeIn.GetUtcNow(), CancellationToken.None);
            }
            catch (Exception ex)
            {
                loggerIn.LogWarning(ex, "Idempotency upis ishoda (success/classified) nije uspeo - ciste replay.");
            }
            http.Response.Headers[ReplayedHeader] = bool.TrueString;
            return Results.Content(json, MediaTypeNames.Application.Json, Encoding.UTF8, statusCode);
        }
        // A failed fiscal outcome frees the key for a retry, while this response is still sent as
        // replayed problem JSON.
        await RemoveAsync(storeIn, storeKey, loggerIn);
        http.Response.Headers[ReplayedHeader] = bool.TrueString;
        return Results.Content(json, MediaTypeNames.Application.ProblemJson, Encoding.UTF8, statusCode);
    }

    private static void StripCancellation(EndpointFilterInvocationContext context)
    {
        // Index loop because matching arguments are replaced in place.
        for (var i = 0; i < context.Arguments.Count; i++)
        {
            if (context.Arguments[i] is CancellationToken) context.Arguments[i] = CancellationToken.None;
        }
    }

    private static async Task RemoveAsync(IIdempotencyStore store, string scopeKey, ILogger logger)
    {
        // Removal failure is only logged; a leftover entry would keep replaying.
        try { await store.RemoveAsync(scopeKey, CancellationToken.None); }
        catch (Exception ex) { logger.LogWarning(ex, "Brisanje idempotency rezultata nije uspelo."); }
    }

    /// <summary>
    /// Rezultat handler-a kao zapis za replay: status kod i JSON vrednost.
    /// IResult bez status koda i bez vrednosti se ne kesira (null).
    /// </summary>
    internal static IdempotencyEntry? ToEntry(object? result) => result switch
    {
    Microsoft.AspNetCore.Http.IResult httpResult
        when (httpResult as IValueHttpResult)?.Value is null && httpResult is not IStatusCodeHttpResult => null,
    Microsoft.AspNetCore.Http.IResult httpResult => new IdempotencyEntry(
        string.Empty,
        httpResult is IStatusCodeHttpResult { StatusCode: { } status } ? status : 200,
        ((httpResult as IValueHttpResult)?.Value) is { } value
            ? JsonSerializer.Serialize(value, value.GetType(), PosJson.Options)
            : null,
        null),
    null => new IdempotencyEntry(string.Empty, 200, null, null),
    _ => new IdempotencyEntry(string.Empty, 200,
        JsonSerializer.Serialize(result, result.GetType(), PosJson.Options), null),
};

    /// <summary>
    /// A stored entry without JSON replays as a bare status code.
    /// </summary>
    private static IResult Replay(HttpContext http, int statusCode, string? responseJson)
    {
        http.Response.Headers[ReplayedHeader] = bool.TrueString;
        return responseJson is null
            ? Results.StatusCode(statusCode)
            : Results.Content(responseJson, MediaTypeNames.Application.Json, Encoding.UTF8, statusCode);
    }

    private static string Fingerprint(IList<object?> arguments)
    {
        var payload = string.Join("\u001f", arguments
            .Where(a => a is not null && (a.GetType().Namespace?.StartsWith(PosJson.EnvelopeTypeNamespacePrefix, StringComparison.Ordinal) == true || a is Guid))
            .Select(a => a is Guid guid ? guid.ToString("N")
                : JsonSerializer.Serialize(a, a!.GetType(), PosJson.Options)));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Carried in HttpContext.Items for the duration of one request.
    /// </summary>
    private sealed record IdempotencyScope(string Key, string Fingerprint);
}
