using System.Net;
using Galvotec.Pos.Server.Insights;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Galvotec.Tests.Server;

/// <summary>The insights publisher against a stand-in cloud answer, on a server started as <see cref="SqliteStartTests"/> does.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class InsightsTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task A_body_the_cloud_refuses_keeps_its_status_so_it_reads_as_a_permanent_rejection()
    {
        var sp = server.Services;
        foreach (var status in new[] { HttpStatusCode.BadRequest, HttpStatusCode.RequestEntityTooLarge, HttpStatusCode.UnprocessableEntity })
        {
            var cloud = new Cloud(status);
            var publisher = new InsightsPublisher(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ServerLicense>(),
                cloud, cloud, sp.GetRequiredService<IOptionsMonitor<InsightsOptions>>(),
                sp.GetRequiredService<IOptionsMonitor<LicensingOptions>>(), sp.GetRequiredService<CloudTlsHandlerFactory>(),
                TimeProvider.System, NullLogger<InsightsPublisher>.Instance);

            var refused = await Assert.ThrowsAsync<InsightsCloudException>(() => publisher.RequestLinkCodeAsync("test", CancellationToken.None));
            Assert.Equal((int)status, refused.Status);
        }
    }

    /// <summary>A cloud that signs every request and answers each one with the given status.</summary>
    private sealed class Cloud(HttpStatusCode status) : HttpMessageHandler, IHttpClientFactory, IInsightsCloudSigner
    {
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        public string CreateHeader(string route) => "signed";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent("""{"code":"payload_invalid"}""") });
    }
}
