using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>Marks an endpoint (or group) that stays reachable whatever the licence state is.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Delegate)]
public sealed class LicenseExemptAttribute : Attribute;

/// <summary>Endpoint metadata: the licence must hold this module.</summary>
public sealed record LicenseModuleRequirement(LicenseModule Module);

/// <summary>Endpoint metadata: the licence state must grant this capability.</summary>
public sealed record LicenseCapabilityRequirement(LicenseCapability Capability);

/// <summary>Endpoint metadata: requests that change data (any method but GET, HEAD, OPTIONS) need the Manage capability.</summary>
public sealed record LicenseManageForWrites;

/// <summary>
/// Endpoint metadata: close-out work (fiscal cancel and recovery, reconciliation, cash close) that
/// stays reachable after sales are closed, for a manager signed in for close-out.
/// </summary>
public sealed record LicenseAllowWhenSalesClosed;

public static class LicenseEndpointConventions
{
    public static TBuilder LicenseExempt<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new LicenseExemptAttribute());

    public static TBuilder RequireLicenseModule<TBuilder>(this TBuilder builder, LicenseModule module)
        where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new LicenseModuleRequirement(module));

    public static TBuilder RequireLicenseCapability<TBuilder>(this TBuilder builder, LicenseCapability capability)
        where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new LicenseCapabilityRequirement(capability));

    public static TBuilder RequireManageForWrites<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new LicenseManageForWrites());

    public static TBuilder AllowWhenSalesClosed<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new LicenseAllowWhenSalesClosed());
}

/// <summary>
/// The licence gate. Every endpoint that is not marked <see cref="LicenseExemptAttribute"/> needs an
/// accessible licence (operational or restricted), then the modules and capabilities its metadata
/// names. While the licence is not accessible, only close-out endpoints
/// (<see cref="LicenseAllowWhenSalesClosed"/>) stay open, and only for a manager signed in for
/// close-out (token scope <see cref="PosClaimTypes.LicenseScopeCloseOut"/>) under a state that
/// allows close-out with a manager PIN. The check reads the licence state alone: no mode or
/// setting turns it off.
/// </summary>
public sealed class LicenseGateMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, ServerLicense license)
    {
        var endpoint = context.GetEndpoint();
        // Requests that matched no endpoint reach nothing the licence guards.
        if (endpoint is null || endpoint.Metadata.GetMetadata<LicenseExemptAttribute>() is not null)
        {
            await next(context);
            return;
        }

        var status = license.Current;
        if (!status.IsAccessible)
        {
            var closeOut = endpoint.Metadata.GetMetadata<LicenseAllowWhenSalesClosed>() is not null
                && status.Capabilities.CanCloseOutWithManagerPin
                && context.User.FindFirst(PosClaimTypes.LicenseScope)?.Value == PosClaimTypes.LicenseScopeCloseOut;
            if (!closeOut)
                throw ServerLicense.LockException(status);
        }

        foreach (var module in endpoint.Metadata.GetOrderedMetadata<LicenseModuleRequirement>())
            license.RequireModule(module.Module);
        foreach (var required in endpoint.Metadata.GetOrderedMetadata<LicenseCapabilityRequirement>())
            license.RequireCapability(c => Grants(c, required.Capability), Describe(required.Capability));
        if (endpoint.Metadata.GetMetadata<LicenseManageForWrites>() is not null
            && !(HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)
                 || HttpMethods.IsOptions(context.Request.Method)))
            license.RequireCapability(c => c.CanManage, Describe(LicenseCapability.Manage));

        await next(context);
    }

    private static bool Grants(OperationCapabilities capabilities, LicenseCapability capability) => capability switch
    {
        LicenseCapability.Manage => capabilities.CanManage,
        LicenseCapability.AdvancedReport => capabilities.CanAdvancedReport,
        LicenseCapability.CloseDay => capabilities.CanCloseDay,
        _ => false,
    };

    private static string Describe(LicenseCapability capability) => capability switch
    {
        LicenseCapability.Manage => "Yönetim işlemleri",
        LicenseCapability.AdvancedReport => "Gelişmiş raporlar",
        LicenseCapability.CloseDay => "Gün sonu",
        _ => capability.ToString(),
    };
}
