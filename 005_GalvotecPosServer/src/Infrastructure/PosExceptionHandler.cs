/*
 * Turns exceptions that escape request handling into application/problem+json responses.
 * TryHandleAsync first handles an aborted client request with status 499 and an information log.
 * Otherwise it asks Map for the status, code and extra fields, stamps the request path and trace
 * id, logs, and writes the body with PosJson.Options. Map sends known validation, domain, EF Core
 * and SQL exceptions to fixed 4xx or 503 answers. Anything else becomes a 500 with logAsError set,
 * which is the only case logged together with the exception. StatusFor is the shared
 * code-to-status table, also used by ProblemFor, and TitleFor picks the title from the status
 * alone.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Server.Health;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Net.Mime;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Centralny handler błędów: <see cref="DomainException"/> i drobiazgi -> 4xx/409 (bez stack trace),
/// reszta -> 500 (ze stack trace wyłącznie w logu). Odpowiedź: ProblemDetails-JSON z polem <c>code</c>.
/// </summary>
public sealed class PosExceptionHandler(ILogger<PosExceptionHandler> logger) : IExceptionHandler
{
    /// <summary>
    /// Every path returns true, which tells ASP.NET Core that the exception was handled and stops
    /// any later handler from seeing it.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        // Klient sam zerwał połączenie — to nie jest awaria serwera, więc bez wpisu ERR ze śladem.
        if (httpContext.RequestAborted.IsCancellationRequested)
        {
            // The log entry holds only the path, the exception type name and the SqlErrors.Number
            // value, with no stack trace.
            logger.LogInformation(
                "Klient zerwał połączenie na {Path} ({Exception}, {Number}).",
                httpContext.Request.Path.Value, exception.GetType().Name,
                SqlErrors.Number(exception));
            // Headers cannot be changed once sent, so the status is set only before the response
            // has started. No body is written in either case.
            if (!httpContext.Response.HasStarted)
            {
                httpContext.Response.StatusCode = 499; // konwencja „client closed request”
            }
            return true;
        }

        // Map sets logAsError to true only in its 500 fallback.
        var problem = Map(exception, out var logAsError);
        problem.Instance = httpContext.Request.Path;
        // The current Activity id is preferred, so the client and the log share one id. Without an
        // activity, the per-request TraceIdentifier is used.
        problem.TraceId = Activity.Current?.Id ?? httpContext.TraceIdentifier;

        if (logAsError)
        {
            logger.LogError(exception, "Nieobsłużony błąd — trace_id={TraceId}", problem.TraceId);
        }
        else
        {
            // Celowo bez ciała żądania — tylko kod, status i ścieżka.
            logger.LogInformation("Żądanie odrzucone: {Code} ({Status}) na {Path}",
                problem.Code, problem.Status, httpContext.Request.Path.Value);
        }

        // Every Problem call in Map sets Status, so the 500 fallback only covers a null value.
        httpContext.Response.StatusCode = problem.Status ?? StatusCodes.Status500InternalServerError;
        httpContext.Response.ContentType = MediaTypeNames.Application.ProblemJson;
        await httpContext.Response.WriteAsJsonAsync(problem, PosJson.Options, MediaTypeNames.Application.ProblemJson,
            cancellationToken);
        return true;
    }

    /// <summary>
    /// Map is public and static, so other code can build the same body without an HttpContext. Case
    /// order matters, because a case for a derived type placed after its base type is never
    /// reached. For example, RequestValidationException derives from DomainException and must stay
    /// above the DomainException case.
    /// </summary>
    public static PosProblemDetails Map(Exception exception, out bool logAsError)
    {
        logAsError = false;

        switch (exception)
        {
            // Walidacja wejścia HTTP: 400 + słownik błędów pole → kody.
            case RequestValidationException validation:
                // The detail is the generic validation message. The per-field error codes travel
                // in Errors, which is non-null only on this path.
                return Problem(StatusCodes.Status400BadRequest, validation.Code,
                    DomainMessages.Get(DomainCodes.ValidationFailed), validation.Errors);

            // Za duże ciało żądania: 413 z kodem walidacji; handler nie loguje błędu.
            case RequestTooLargeException:
                // The status is 413, but the code stays ValidationFailed, for which StatusFor
                // alone would give 400.
                return Problem(StatusCodes.Status413PayloadTooLarge, DomainCodes.ValidationFailed,
                    DomainMessages.Get(DomainCodes.ValidationFailed));

            case NotFoundException notFound:
                return Problem(StatusCodes.Status404NotFound, notFound.Code, notFound.Message);

            case PermissionDeniedException denied:
                return Problem(StatusCodes.Status403Forbidden, denied.Code, denied.Message);

            case PairingCodeInvalidException invalid:
                // The status depends on the exception's own code through StatusFor, and unknown
                // codes give 422. RemainingAttempts is copied so the client can show how many
                // attempts are left.
                var invalidProblem = Problem(StatusFor(invalid.Code), invalid.Code, invalid.Message);
                invalidProblem.RemainingAttempts = invalid.RemainingAttempts;
                return invalidProblem;

            case PinAttemptException pin:
                // For example, a PinLocked code yields 423 Locked with LockedUntil set. A
                // ValidationFailed code would yield 400 with the same two fields.
                var pinProblem = Problem(StatusFor(pin.Code), pin.Code, pin.Message);
                pinProblem.RemainingAttempts = pin.RemainingAttempts;
                pinProblem.LockedUntil = pin.LockedUntil;
                return pinProblem;

            // Pozycja/zamówienie na wersji w przygotowaniu: 503 + typ/wersja.
            case MaintenanceException maintenance:
                // The status is always 503 whatever the code is. Kind and Version tell the client
                // what is under maintenance.
                var maintenanceProblem = Problem(StatusCodes.Status503ServiceUnavailable,
                    maintenance.Code, maintenance.Message);
                maintenanceProblem.MaintenanceKind = maintenance.Kind;
                maintenanceProblem.UpdateVersion = maintenance.Version;
                return maintenanceProblem;

            case DomainException domain:
                // Args feed extra fields only when the code matches and each argument has the
                // exact runtime type in the pattern. For example, SubscriptionRateLimit with Args
                // [30] sets RetryAfterSeconds to 30. An argument of another type, such as a long,
                // is skipped silently and the response carries no extra field.
                var domainProblem = Problem(StatusFor(domain.Code), domain.Code, domain.Message);
                // Pierwszy argument niesie moment odblokowania.
                if (domain.Code == DomainCodes.CashbackRedeemLimit &&
                    domain.Args is [DateTimeOffset retryAt, ..])
                {
                    domainProblem.LockedUntil = retryAt;
                }

                // Limit abonamentowy: pierwszy argument to Retry-After w sekundach.
                if (domain.Code == DomainCodes.SubscriptionRateLimit &&
                    domain.Args is [int retryAfter, ..])
                {
                    domainProblem.RetryAfterSeconds = retryAfter;
                }

                // Limity ilościowe: limit i nazwa licznika — klient pokazuje licznik bez parsowania opisu.
                if ((domain.Code == DomainCodes.AiDailyLimitExceeded ||
                     domain.Code == DomainCodes.SubscriptionActivationLimit ||
                     domain.Code == DomainCodes.DpStorageQuotaExceeded) &&
                    domain.Args is [int limit, _, string kind, ..])
                {
                    // At least three arguments are required, and the second is ignored. For
                    // example, Args [50, 50, "x"] sets QuotaLimit to 50 and QuotaKind to "x".
                    // Fewer arguments, a non-int first argument or a non-string third argument
                    // leave both fields unset.
                    domainProblem.QuotaLimit = limit;
                    domainProblem.QuotaKind = kind;
                }
                return domainProblem;

            // In EF Core, DbUpdateConcurrencyException derives from DbUpdateException, so this
            // case must stay above the next one or concurrency failures would fall into the SQL
            // checks.
            case DbUpdateConcurrencyException:
                // Konflikt optymistycznego zapisu.
                return Problem(StatusCodes.Status409Conflict, DomainCodes.Conflict,
                    DomainMessages.Get(DomainCodes.Conflict));

            // This case matches only when the direct InnerException is a SqlException. The error
            // numbers are tested in the order below.
            case DbUpdateException { InnerException: SqlException sql }:
                // Baza zgłosiła rozjazd stanu fiskalnego: 409.
                if (sql.Number == 51003)
                {
                    return Problem(StatusCodes.Status409Conflict, DomainCodes.FiscalDesync,
                        DomainMessages.Get(DomainCodes.DocumentTerminal));
                }

                // Trigger odrzucił zmianę dokumentu w stanie terminalnym: 409.
                if (sql.Number is 51000 or 51004)
                {
                    return Problem(StatusCodes.Status409Conflict, DomainCodes.DocumentTerminal,
                        DomainMessages.Get(DomainCodes.DocumentTerminal));
                }

                if (sql.Number is 2601 or 2627) // duplikat klucza unikalnego
                {
                    return Problem(StatusCodes.Status409Conflict, DomainCodes.Conflict,
                        DomainMessages.Get(DomainCodes.Conflict));
                }
                // Any other SQL error number falls out of the switch to the 500 fallback and is
                // logged as an error.
                break;

            // Only a 413 keeps its status, and every other status the exception carries becomes
            // 400.
            case BadHttpRequestException bad:
                // Content-Length powyżej limitu serwera → 413, nie ogólne 400.
                return Problem(bad.StatusCode == StatusCodes.Status413PayloadTooLarge
                        ? StatusCodes.Status413PayloadTooLarge
                        : StatusCodes.Status400BadRequest, DomainCodes.ValidationFailed,
                    DomainMessages.Get(DomainCodes.ValidationFailed));

            // TryHandleAsync has already answered aborted requests, so this case is reached when
            // RequestAborted was not set or when Map is called directly. It still produces 499
            // with the ValidationFailed code.
            case OperationCanceledException:
                // Anulowanie w trakcie żądania; zerwane połączenie łapie już TryHandleAsync.
                return Problem(499, DomainCodes.ValidationFailed,
                    DomainMessages.Get(DomainCodes.ValidationFailed));
        }

        // Everything unmatched ends here, including a DbUpdateException with a non-SQL inner
        // exception. The detail is the generic Internal message, so the exception's own text never
        // reaches the response body.
        logAsError = true;
        return Problem(StatusCodes.Status500InternalServerError, DomainCodes.Internal,
            DomainMessages.Get(DomainCodes.Internal));
    }

    /// <summary>
    /// Jedno źródło prawdy: status HTTP przypisany kodowi domenowemu. Nieznany kod → 422.
    /// </summary>
    public static int StatusFor(string code) => code switch
    {
        DomainCodes.ValidationFailed => StatusCodes.Status400BadRequest,
        DomainCodes.Unauthorized => StatusCodes.Status401Unauthorized,
        DomainCodes.DeviceDisabled or DomainCodes.RoleForbidden
            or DomainCodes.WaiterLocked or DomainCodes.PrzystawkaLocked
            or DomainCodes.TrainingPinInvalid or DomainCodes.TrainingPinAlreadySet
            or DomainCodes.TrainingPerWaiter => StatusCodes.Status403Forbidden,
        DomainCodes.NotFound => StatusCodes.Status404NotFound,
        DomainCodes.AlreadyPaired or DomainCodes.Conflict or DomainCodes.DocumentTerminal
            or DomainCodes.FiscalDesync
            or DomainCodes.OrderNotEditable or DomainCodes.GuestNotForOrderType
            or DomainCodes.OrderHasActiveItems
            or DomainCodes.OrderKindImmutable or DomainCodes.RozliczenieMismatch
            or DomainCodes.RozliczenieSuperseded or DomainCodes.RozliczenieAlreadyDone
            or DomainCodes.RozliczenieStructureDone or DomainCodes.ServiceNoteAppliesToOne
            or DomainCodes.RemovalQtyOperandMatch
            or DomainCodes.WariantCountMismatch
            or DomainCodes.WariantMixedKinds
            or DomainCodes.WariantCategoryHasPrzystawki
            or DomainCodes.PrzystawkaChargeDiscount
            or DomainCodes.PkvdNotMarkableDelivery or DomainCodes.SkontroRequiresPkvd
            or DomainCodes.OrderFiscalHold or DomainCodes.InvalidOperation
            or DomainCodes.IdempotencyKeyReused
            or DomainCodes.AiDailyLimitExceeded or DomainCodes.SubscriptionActivationLimit
            or DomainCodes.DpStorageQuotaExceeded
            or DomainCodes.PaymentMethodInRozliczenie => StatusCodes.Status409Conflict,
        DomainCodes.VisibilityWindowClosed => StatusCodes.Status410Gone,
        DomainCodes.PinLocked or DomainCodes.CashbackRedeemLimit => StatusCodes.Status423Locked,
        DomainCodes.RateLimited or DomainCodes.WaiterReauthenticationRequired
            or DomainCodes.SubscriptionRateLimit
            or DomainCodes.BioWaiterEmailRateLimited
            or DomainCodes.AdminAiRateLimited
            => StatusCodes.Status429TooManyRequests,
        DomainCodes.AdminAiUnavailable => StatusCodes.Status502BadGateway,
        DomainCodes.BrakKomunikacji or DomainCodes.DatabaseUnavailable
            or DomainCodes.Maintenance or "temporary_503"
        => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status422UnprocessableEntity,
    };

    /// <summary>ProblemDetails dla kodu domenowego ze statusem z <see cref="StatusFor"/>.</summary>
    public static PosProblemDetails ProblemFor(string code, string detail) =>
        Problem(StatusFor(code), code, detail);

    /// <summary>
    /// Every response body is built here. Type is a fixed prefix joined with the code, Title
    /// follows the status, and Errors stays null unless it is passed in.
    /// </summary>
    private static PosProblemDetails Problem(
        int status,
        string code,
        string? detail = null,
        Dictionary<string, string[]>? errors = null) => new()
    {
        Type = "https://galvotec.pl/problems/" + code,
        Title = TitleFor(status),
        Status = status,
        Detail = detail,
        Code = code,
        Errors = errors
    };

    /// <summary>
    /// Titles depend only on the status. Statuses not listed here, such as 499 and 500, all get the
    /// internal-server-error title.
    /// </summary>
    private static string TitleFor(int status) => status switch
    {
        StatusCodes.Status400BadRequest => "Nieprawidłowe żądanie",
        StatusCodes.Status401Unauthorized => "Brak uwierzytelnienia",
        StatusCodes.Status403Forbidden => "Brak uprawnień",
        StatusCodes.Status404NotFound => "Nie znaleziono",
        StatusCodes.Status409Conflict => "Konflikt",
        StatusCodes.Status413PayloadTooLarge => "Za duże żądanie",
        StatusCodes.Status422UnprocessableEntity => "Operacja niemożliwa",
        StatusCodes.Status423Locked => "Konto tymczasowo zablokowane",
        StatusCodes.Status429TooManyRequests => "Za dużo prób",
        StatusCodes.Status502BadGateway => "Serwis tymczasowo niedostępny",
        StatusCodes.Status503ServiceUnavailable => "Usługa tymczasowo niedostępna",
        _ => "Wewnętrzny błąd serwera"
    };
}
