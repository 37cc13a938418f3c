using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Maps any exception to the single line of cashier-facing text shown in the error dialog; every
/// branch returns a resource string or server-supplied text, never null.
/// </summary>
public static class ErrorTranslator
{
    /// <summary>
    /// Arm order matters: the HttpRequestException wrapping an AuthenticationException must come
    /// before the plain HttpRequestException arm, or certificate failures would read as "server
    /// unreachable".
    /// </summary>
    public static string Translate(Exception ex) => ex switch
    {
        ApiException api => FromApi(api),
        TimeoutException => Strings.Error_Timeout,
        HttpRequestException { InnerException: AuthenticationException } => Strings.Error_Certificate,
        AuthenticationException => Strings.Error_Certificate,
        HttpRequestException => Strings.Error_ServerUnreachable,
        OperationCanceledException => Strings.Error_Cancelled,
        _ => Strings.Error_Unexpected
    };

    /// <summary>
    /// True when the exception is a 500 whose translation is the generic server
    /// message, i.e. nothing more specific explained it.
    /// </summary>
    public static bool IsServerFault(Exception ex)
    {
        // Only a 500 can qualify; any other status returns false without translating.
        if (ex is ApiException api && api.Status == HttpStatusCode.InternalServerError)
        {
            // Re-runs the full translation so a 500 explained by a licence, loyalty, validation or
            // fiscal code is not treated as a generic fault.
            string message = Translate(api);
            // Both forms of the generic message count: with the trace id when the server sent one,
            // plain otherwise.
            return message == Strings.Error_Server
                || (api.TraceId != null && message == string.Format(Strings.Error_ServerWithTrace, api.TraceId));
        }

        return false;
    }

    private static string FromApi(ApiException api)
    {
        // Maintenance pauses the till: only the window's end picks the
        // client back up, so "try again" is not what the user should be offered.
        if (api.IsServerUpdateRequired)
        {
            return Strings.Error_ServerUpdateRequired;
        }

        // Licence codes come before loyalty, validation and Detail so a licence refusal always
        // shows its own text first.
        string? licenseMessage = api.Code switch
        {
            ApiErrorCodes.LicenseLocked => Strings.Error_LicenseLocked,
            ApiErrorCodes.LicenseRestricted => Strings.Error_LicenseRestricted,
            ApiErrorCodes.LicenseModuleMissing => Strings.Error_LicenseModule,
            ApiErrorCodes.LicenseQuotaExceeded => Strings.Error_LicenseQuota,
            _ => null
        };
        if (licenseMessage != null)
        {
            // Server Detail is appended on a new line under the licence text rather than replacing
            // it, so the cashier sees both.
            return string.IsNullOrWhiteSpace(api.Detail)
                ? licenseMessage
                : $"{licenseMessage}\n{api.Detail}";
        }

        // Loyalty codes make up a family: refusals demand a different prompt
        // and a different move, so they are resolved before the generic fallbacks.
        string? loyaltyMessage = LoyaltyMessages.For(api.Code, api.Detail);
        if (loyaltyMessage != null)
        {
            return loyaltyMessage;
        }

        // Validation errors carry instructions the generic fallbacks below
        // discard: Detail won and the client showed "an unexpected
        // error occurred" while the server was shouting a one-custom-plus-five-
        // standard limit. Fiscal codes are not in this family – their Errors
        // describe the fix and their Detail is English wire copy.
        string? detailed = GetProblemDetailsErrors(api);
        if (detailed != null)
        {
            return detailed;
        }

        // Server Detail wins over the code map below, except on server faults.
        if (!string.IsNullOrWhiteSpace(api.Detail)
            && api.Status != HttpStatusCode.InternalServerError)
        {
            return api.Detail!;
        }

        // Fiscal codes only reach this point when Detail is empty or the status is 500, because
        // non-empty Detail returns earlier.
        if (FiscalErrorMapper.IsFiscalCode(api.Code))
        {
            return FiscalErrorMapper.Map(api.Code).Message;
        }

        // Code map runs before the status map, so a known code wins over whatever HTTP status
        // carried it.
        string? byCode = api.Code switch
        {
            ApiErrorCodes.IdempotencyConflict => Strings.Error_IdempotencyConflict,
            ApiErrorCodes.PermissionDenied => Strings.Error_PermissionDenied,
            ApiErrorCodes.ApprovalRequired => Strings.Error_ApprovalRequired,
            ApiErrorCodes.ApprovalInvalid => Strings.Error_ApprovalInvalid,
            ApiErrorCodes.InvalidPin => Strings.Error_PinIncorrect,
            ApiErrorCodes.UserLocked => Strings.Error_UserLocked,
            ApiErrorCodes.TooManyAttempts => Strings.Error_TooManyAttempts,
            ApiErrorCodes.Concurrency => Strings.Error_Concurrency,
            ApiErrorCodes.DeviceInvalid => Strings.Error_DeviceInvalid,
            ApiErrorCodes.NetworkNotAllowed => Strings.Error_NetworkNotAllowed,
            ApiErrorCodes.CashSessionRequired => Strings.Error_CashSessionRequired,
            "fiscal_failed" => Strings.Error_FiscalFailed,
            "fiscal_in_progress" => Strings.Error_FiscalInProgress,
            _ => null
        };
        if (byCode != null)
        {
            return byCode;
        }

        // Last resort keyed on status alone; a 500 includes the trace id when present so support
        // can find the request.
        return api.Status switch
        {
            HttpStatusCode.Unauthorized => Strings.Error_SessionExpired,
            HttpStatusCode.Forbidden => Strings.Error_PermissionDenied,
            HttpStatusCode.NotFound => Strings.Error_NotFound,
            HttpStatusCode.Conflict => Strings.Error_Concurrency,
            HttpStatusCode.TooManyRequests => Strings.Error_TooManyAttempts,
            HttpStatusCode.InternalServerError => api.TraceId != null
                ? string.Format(Strings.Error_ServerWithTrace, api.TraceId)
                : Strings.Error_Server,
            _ => Strings.Error_Unexpected
        };
    }

    /// <summary>
    /// Up to five validation messages from <c>ApiException.Errors</c>, in response
    /// order – no extra parsing, the errors bag survives unflattened.
    /// </summary>
    internal static string? GetProblemDetailsErrors(ApiException api)
    {
        // Only validation errors are read; a validation error with a null or empty bag falls
        // through to the Detail and code checks.
        if (api.Code != ApiErrorCodes.ValidationError || api.Errors is not { Count: > 0 })
        {
            return null;
        }

        // Null value arrays are treated as empty, blank lines dropped, and duplicates across
        // fields removed by exact text, so two fields reporting "required" show once.
        List<string> messages = api.Errors.Values.SelectMany(v => v ?? [])
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToList();
        // Returns null rather than an empty string when every entry was blank, letting the caller
        // fall back.
        return messages.Count == 0 ? null : string.Join(Environment.NewLine, messages);
    }
}
