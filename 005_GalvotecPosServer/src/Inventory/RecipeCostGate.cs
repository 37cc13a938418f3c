using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Maliyet reçetesi lisans geçidi. Reçeteler maliyet/kardaki
/// teminatın bir parçasıdır; premium (RecipeCost) yoksa tüm reçete uçları 403.
/// </summary>
public static class RecipeCostGate
{
    /// <summary>
    /// Adds the RecipeCostFilter to any endpoint or group, so every endpoint under it runs the
    /// license check first.
    /// </summary>
    public static TBuilder RequireRecipeCost<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter<TBuilder, RecipeCostFilter>();
}

public sealed class RecipeCostFilter : IEndpointFilter
{
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // Resolved per request so the current license state is checked each time; the handler runs
        // only if this call returns without throwing.
        context.HttpContext.RequestServices.GetRequiredService<ServerLicense>().RequireRecipeCost();
        return next(context);
    }
}
