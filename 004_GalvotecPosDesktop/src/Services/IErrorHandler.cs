namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Entry point for showing a caught exception to the cashier; context is only used for logging.
/// </summary>
public interface IErrorHandler
{
    Task HandleAsync(Exception ex, string? context = null);

    /// <summary>
    /// Variant for callers that can replay their own request; implementations
    /// that offer no retry fall back to the plain overload.
    /// </summary>
    Task HandleAsync(Exception ex, string? context, Func<Task>? retry) => HandleAsync(ex, context);
}
