using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>
/// Every policy an endpoint names is registered; an unknown name fails each call to that route
/// with a 500 ("The AuthorizationPolicy named ... was not found").
/// </summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class EndpointPoliciesTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task Every_policy_an_endpoint_names_is_registered()
    {
        var policies = server.Services.GetRequiredService<IAuthorizationPolicyProvider>();
        var missing = new List<string>();
        foreach (var e in server.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>())
            foreach (var name in e.Metadata.GetOrderedMetadata<IAuthorizeData>().Select(a => a.Policy).Where(p => !string.IsNullOrEmpty(p)).Distinct())
                if (await policies.GetPolicyAsync(name!) is null) missing.Add($"{e.DisplayName}: {name}");
        Assert.True(missing.Count == 0, "Unregistered policies:\n" + string.Join("\n", missing));
    }
}
