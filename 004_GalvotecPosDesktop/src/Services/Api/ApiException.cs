using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// A refused API call: the HTTP status and the server's problem body (code, detail, trace id,
/// field errors).
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>Code of the client-side refusal for a feature the server does not have yet.</summary>
    public const string ServerUpdateRequiredCode = "server_update_required";

    /// <summary>Code of the 503 the server answers with while it is in maintenance.</summary>
    public const string UpdateMaintenanceCode = ApiErrorCodes.Maintenance;

    public ApiException(HttpStatusCode status, string? code, string? detail, string? traceId = null,
        IReadOnlyDictionary<string, string[]>? errors = null)
        : base(detail ?? code ?? $"HTTP {(int)status}")
    {
        Status = status;
        Code = code;
        Detail = detail;
        TraceId = traceId;
        Errors = errors;
    }

    public ApiException(int status, string? code, string? detail)
        : this((HttpStatusCode)status, code, detail)
    {
    }

    public ApiException(string? code, string? detail, HttpStatusCode status)
        : this(status, code, detail)
    {
    }

    public ApiException(string? detail, HttpStatusCode status)
        : this(status, null, detail)
    {
    }

    public HttpStatusCode Status { get; }

    public string? Code { get; }

    public string? Detail { get; }

    public string? TraceId { get; }

    public IReadOnlyDictionary<string, string[]>? Errors { get; }

    /// <summary>Kind of the server's maintenance window ("update" or "restore"), on a 503.</summary>
    public string? MaintenanceKind { get; private init; }

    /// <summary>Version the server is updating to, on an update maintenance 503.</summary>
    public string? UpdateVersion { get; private init; }

    public bool IsNotFound => Status == HttpStatusCode.NotFound;

    public bool IsUnauthorized => Status == HttpStatusCode.Unauthorized;

    public bool IsDeviceInvalid => Code == ApiErrorCodes.DeviceInvalid;

    public bool IsApprovalRequired => Code == ApiErrorCodes.ApprovalRequired;

    public bool IsApprovalInvalid => Code == ApiErrorCodes.ApprovalInvalid;

    /// <summary>The route itself is unknown to the server (404/405 without a problem code): an older server.</summary>
    public bool IsEndpointMissing => Status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed && string.IsNullOrEmpty(Code);

    public bool IsServerUpdateRequired => Code == ServerUpdateRequiredCode;

    /// <summary>The server is installing an update (503 maintenance of kind "update").</summary>
    public bool IsUpdateMaintenance => Status == HttpStatusCode.ServiceUnavailable
        && Code == UpdateMaintenanceCode && MaintenanceKind == "update";

    /// <summary>The feature needs a server of <paramref name="sinceVersion"/> or later.</summary>
    public static ApiException ServerUpdateRequired(string sinceVersion, HttpStatusCode status)
        => new(status, ServerUpdateRequiredCode, sinceVersion);

    /// <summary>Reads the problem body of a failed response; an empty or non-JSON body leaves the fields empty.</summary>
    public static async Task<ApiException> FromResponseAsync(HttpResponseMessage response, CancellationToken ct)
    {
        PosProblemDetails? problem = null;
        try
        {
            problem = await response.Content.ReadFromJsonAsync<PosProblemDetails>(PosJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
        }

        var exception = new ApiException(response.StatusCode, problem?.Code, problem?.Detail, problem?.TraceId, problem?.Errors)
        {
            MaintenanceKind = problem?.MaintenanceKind,
            UpdateVersion = problem?.UpdateVersion,
        };
        PinAttemptInfo.Attach(exception, problem);
        return exception;
    }
}
