using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>
/// Reads the server's /health answer: up, still starting (503 with a retry time), in maintenance
/// or with its database down.
/// </summary>
public static class HealthParser
{
    public static async Task<ServerCheck> ParseAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return new ServerCheck(ServerReach.Ok, DatabaseOk: true);
        if (await FromProblemAsync(response, ct).ConfigureAwait(false) is { } problem) return problem;
        return response.StatusCode == HttpStatusCode.NotFound
            ? new ServerCheck(ServerReach.NotPelrito, Technical: "/health HTTP 404")
            : new ServerCheck(ServerReach.Timeout, Technical: $"/health HTTP {(int)response.StatusCode}");
    }

    /// <summary>The server's state from a problem body, or null when the body names none.</summary>
    public static async Task<ServerCheck?> FromProblemAsync(HttpResponseMessage response, CancellationToken ct)
    {
        PosProblemDetails? problem;
        try
        {
            problem = await response.Content.ReadFromJsonAsync<PosProblemDetails>(PosJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            return null;
        }

        var retry = response.Headers.RetryAfter?.Delta is { } delta ? (int)delta.TotalSeconds : problem?.RetryAfterSeconds;
        var reach = problem?.Code switch
        {
            "temporary_503" => ServerReach.Starting,
            "db_unavailable" => ServerReach.DatabaseDown,
            "maintenance_mode" => ServerReach.Maintenance,
            "startup_failed" => ServerReach.StartFailed,
            _ => (ServerReach?)null,
        };
        return reach is { } r
            ? new ServerCheck(r, RetryAfterSeconds: retry, Technical: $"{(int)response.StatusCode} {problem!.Code}", Message: problem.Detail)
            : null;
    }
}
