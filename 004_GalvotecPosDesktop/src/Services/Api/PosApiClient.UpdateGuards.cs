#pragma warning disable CS8618

using System.Net.Http.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// Runs <paramref name="call"/> and turns a 404 "endpoint missing" response
    /// into ApiException.ServerUpdateRequired, so callers can show a uniform
    /// "update the server" message instead of a raw 404 error.
    /// </summary>
    private async Task<T> WithServerUpdateGuard<T>(string sinceVersion, Func<Task<T>> call)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsEndpointMissing && !ex.IsServerUpdateRequired)
        {
            _logger.LogInformation(
                "Endpoint {SinceVersion} 404 — translating to ServerUpdateRequired",
                sinceVersion);
            // The original status is carried over, but the caught exception is not attached.
            throw ApiException.ServerUpdateRequired(sinceVersion, ex.Status);
        }
    }

    /// <summary>Void-returning overload of <see cref="WithServerUpdateGuard{T}"/>.</summary>
    private async Task WithServerUpdateGuard(string sinceVersion, Func<Task> call)
    {
        // The void overload reuses the generic guard so that both overloads share one translation
        // rule.
        await WithServerUpdateGuard<bool>(sinceVersion, async () =>
        {
            await call().ConfigureAwait(false);
            return false;   // payload thrown away; the generic overload just needs a T
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the call through <see cref="WithServerUpdateGuard{T}"/> and returns
    /// the caller-supplied fallback instead of throwing when the server needs an update.
    /// </summary>
    /// <param name="sinceVersion">Human label ("v7", "v8") used by the inner helper.</param>
    /// <param name="call">The actual API call.</param>
    /// <param name="fallback">Value to return when the endpoint is not available.</param>
    private async Task<T> Safe<T>(string sinceVersion, Func<Task<T>> call, T fallback)
    {
        // This catches both a 404 translated by the guard and a ServerUpdateRequired thrown
        // directly by the call. Any other failure still propagates to the caller.
        try { return await WithServerUpdateGuard(sinceVersion, call).ConfigureAwait(false); }
        catch (ApiException ex) when (ex.IsServerUpdateRequired) { return fallback; }
    }
}
