using System.Net.Http;
using System.Security.Authentication;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// <para>
/// A failed request is unrecoverable in the long run – but by far the most
/// often a retry is exactly what the cashier needs. A 30-second blip used to
/// leave them saying the total to the customer while not knowing whether the
/// order went through; now "Retry" answers that directly.
/// </para>
/// <para>
/// Only callers that can replay their own request pass <paramref name="retry"/>:
/// a refusal there is about the action (rules, state), not about the link, so a
/// retry button would only re-tell the same "no".
/// </para>
/// </summary>
public sealed class ErrorHandler(IDialogService dialogs, ISessionContext session, Lazy<INavigator> navigator,
    ILogger<ErrorHandler> log, ILicenseState? license = null) : IErrorHandler
{
    /// <summary>
    /// Two Turkish labels are written directly here rather than taken from Strings; the
    /// cash-session dialog uses the Strings label plus the literal "Kapat".
    /// </summary>
    internal const string ActionOpenCashRegister = "Günü Kapat'a git";
    internal const string Dismiss = "Kapat";

    public Task HandleAsync(Exception ex, string? context = null) => HandleAsync(ex, context, retry: null);

    public async Task HandleAsync(Exception ex, string? context, Func<Task>? retry)
    {
        // Cancellation is the user's or caller's own doing, so it is neither logged nor shown.
        if (ex is OperationCanceledException)
        {
            return;
        }

        // Only signs out when a session exists; a 401 without one falls through to the normal
        // message path.
        if (ex is ApiException { IsUnauthorized: true } && session.IsAuthenticated)
        {
            // Expired/invalid session (e.g. token survived a server DB wipe):
            // clear it and go to login instead of failing view loads forever.
            log.LogInformation("Session rejected by server; returning to login.");
            session.SignOut();
            await navigator.Value.ToLoginAsync(Strings.Error_SessionExpired);
            return;
        }

        // Licence errors update the shared licence state before any dialog, so the indicator moves
        // whichever screen the call came from; license may be null and is then skipped.
        if (ex is ApiException licenseEx
            && licenseEx.Code is not null
            && LicenseDisplay.IsLicenseError(licenseEx.Code))
        {
            license?.ObserveError(licenseEx.Code, licenseEx.Detail);
        }

        // Network and API failures are expected and logged at information without a stack trace;
        // anything else is logged as an error with the exception.
        if (ex is ApiException or HttpRequestException or TimeoutException or AuthenticationException)
        {
            log.LogInformation("Recoverable error in {Context}: {Message}", context ?? string.Empty, ex.Message);
        }
        else
        {
            log.LogError(ex, "Unhandled error in {Context}.", context ?? string.Empty);
        }

        // Checked before the cash-session branch; IsServerFault only returns true for an
        // ApiException, which makes the cast below valid.
        if (ErrorTranslator.IsServerFault(ex))
        {
            // A 500 might be lost AFTER the server wrote a fiscal document, so a
            // plain "something went wrong" is not enough: the cashier gets the
            // optional retry and a support note with the trace id.
            await ShowServerFaultAsync((ApiException)ex, retry);
            return;
        }

        // CashSessionRequired: an invitation, not an abort. The cash screen is
        // opened only when the cashier picks the first button.
        if (ex is ApiException { Code: ApiErrorCodes.CashSessionRequired })
        {
            int? choice = await dialogs.ChooseAsync(
                Strings.Error_Title,
                ErrorTranslator.Translate(ex),
                [
                    Strings.Action_OpenCashRegister,
                    "Kapat"
                ],
                0,
                null);

            // Null (dialog dismissed) and 1 (close) both just return.
            if (choice == 0)
            {
                await navigator.Value.ToCashAsync();
            }

            return;
        }

        await dialogs.ShowMessageAsync(Strings.Error_Title, ErrorTranslator.Translate(ex), isError: true);
    }

    private async Task ShowServerFaultAsync(ApiException api, Func<Task>? retry)
    {
        string message = ErrorTranslator.Translate(api);

        // 0 = Tekrar dene (only when the caller can replay), last = Sorun bildir.
        string[] actions = retry is null
            ? [Strings.Error_Support]
            : [Strings.Error_Retry, Strings.Error_Support];
        // Loops so the cashier can read the support note and come back to the choice; only
        // dismissal or retry ends it.
        while (true)
        {
            int? choice = await dialogs.ChooseAsync(Strings.Error_Title, message, actions, 0, null);
            if (choice is null)
            {
                return;
            }

            if (retry is not null && choice == 0)
            {
                // The retry's own failures propagate to the caller; they are not routed back
                // through this handler here.
                await retry();
                return;
            }

            string body = Strings.Error_SupportBody;
            if (api.TraceId is not null)
            {
                body += Environment.NewLine + string.Format(Strings.Error_SupportTrace, api.TraceId);
            }

            await dialogs.ShowMessageAsync(Strings.Error_SupportTitle, body, isError: false);
        }
    }
}
