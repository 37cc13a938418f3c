/*
 * Rejects report requests whose date arguments fall before the earliest day the active plan
 * allows, measured from the store's business day rather than the calendar date. It checks a fixed
 * set of parameter names in the query string and the route values. It throws a domain error
 * carrying the length of the allowed window; otherwise the endpoint runs unchanged.
 */
using System.Globalization;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Server.Infrastructure;
using static Galvotec.Pos.Core.Common.DomainMessages;
using Microsoft.Extensions.Primitives;

namespace Galvotec.Pos.Server.Plans;

public sealed class PlanReportHistoryFilter : IEndpointFilter
{
    /// <summary>
    /// "n" is checked like the date names; a value that does not parse as a date is ignored.
    /// </summary>
    private static readonly string[] DayParams =
    [
        "from",
        "to",
        "period_from",
        "period_to",
        "n"
    ];

    /// <summary>
    /// Numbered hidden strings of the filter. Their texts are not recovered: each returns its own
    /// name, "L" followed by the number.
    /// </summary>
    private static string L(int id) => nameof(L) + id.ToString(CultureInfo.InvariantCulture);

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        HttpContext http = context.HttpContext;
        PlanLimitService? limits = http.RequestServices.GetService<PlanLimitService>();
        // When the service is not registered or not active, no check runs and the request passes
        // straight through.
        if (limits is { Active: true })
        {
            BusinessClock clock = http.RequestServices.GetRequiredService<BusinessClock>();
            Galvotec.Pos.Data.PosDbContext db = http.RequestServices.GetRequiredService<Galvotec.Pos.Data.PosDbContext>();
            DateOnly businessDay = await clock.GetBusinessDateAsync(db, http.RequestAborted);
            // A null earliest day means no history limit applies on this business day.
            if (limits.EarliestReportDay(businessDay) is { } earliest)
            {
                foreach (string key in DayParams)
                {
                    // A query value takes precedence over a route value with the same name.
                    string? raw = http.Request.Query.TryGetValue(key, out StringValues q)
                        ? q.ToString()
                        : http.Request.RouteValues.TryGetValue(key, out object? route)
                            ? route?.ToString()
                            : null;
                    // Only the first ten characters are parsed, so a value with a time part is
                    // judged by its date; shorter or unparseable values pass.
                    if (raw is { Length: >= 10 }
                        && DateOnly.TryParse(
                            raw.AsSpan(0, 10), CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out DateOnly day)
                        && day < earliest)
                    {
                        // The number is the inclusive window length: an earliest day six days
                        // before the business day gives 7.
                        throw new DomainException(
                            L(11), businessDay.DayNumber - earliest.DayNumber + 1);
                    }
                }
            }
        }
        return await next(context);
    }
}
