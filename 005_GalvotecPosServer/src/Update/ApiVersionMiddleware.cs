using Galvotec.Pos.Server.Infrastructure;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Σε κάθε απάντηση του API βάζει τα <c>X-Api-Version</c> &#8211; <c>X-Min-Client</c>
/// &#8211; <c>X-Server-Version</c>. Έτσι ο κάθε ταμειακός βλέπει ποιος server απαντά.
///
/// <para>Η <c>X-Api-Version</c> ανεβαίνει όταν αλλάζει το *συμβόλαιο* του API·
/// σήμερα η τιμή είναι 1.</para>
/// </summary>
public sealed class ApiVersionMiddleware
{
    private readonly RequestDelegate next;
    private readonly IOptions<UpdateOptions> options;

    public ApiVersionMiddleware(RequestDelegate next, IOptions<UpdateOptions> options)
    {
        this.next = next;
        this.options = options;
    }

    /// <summary>
    /// Τα headers μπαίνουν στο <c>OnStarting</c>, ώστε να γράφονται σε κάθε απάντηση
    /// λίγο πριν ξεκινήσει η αποστολή της.
    /// </summary>
    public Task InvokeAsync(HttpContext context)
    {
        // OnStarting fires only once the response begins, so headers set here also cover responses
        // written by later middleware or endpoints; setting them after next has run could fail
        // once the body is already streaming.
        context.Response.OnStarting(() =>
        {
            // The API contract version is fixed at 1 here, not read from options; raising it means
            // changing this line.
            context.Response.Headers["X-Api-Version"] = 1.ToString();
            context.Response.Headers["X-Min-Client"] = options.Value.MinClientVersion;
            context.Response.Headers["X-Server-Version"] = ServerVersion.Product;
            return Task.CompletedTask;
        });

        // The callback is only registered here, so the pipeline continues without waiting on it.
        return next(context);
    }
}
