using System.Net;
using System.Text;
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Infrastructure;

namespace Galvotec.Tests.Server;

/// <summary>The waiter and till kiosk installer and update files, built from the templates embedded in the server.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class KioskInstallerTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task Garson_install_writes_an_installer_that_carries_every_package_and_root_file_filled_in()
    {
        var web = Directory.CreateTempSubdirectory("galvotec-garson-web-").FullName;
        var output = Path.Combine(web, "kurulum.ps1");
        Assert.Equal((true, 0), await Cli.TryRunAsync(["garson-install", output, web]));

        var script = await File.ReadAllTextAsync(output);
        Assert.DoesNotContain("__LOKMO_", script);
        var files = KioskWebApp.All.SelectMany(a => KioskWebEndpoints.KioskPackageFor(a, (byte[]?)null).Files)
            .Concat(KioskWebEndpoints.RootFiles()).ToList();
        Assert.All(files, f =>
        {
            Assert.Contains($"'{f.Name}' = '{Convert.ToBase64String(f.Content)}'", script);
            Assert.DoesNotContain("LOKMO_", Encoding.UTF8.GetString(f.Content));
        });
        Directory.Delete(web, recursive: true);
    }

    [Fact]
    public async Task The_kiosk_file_route_serves_the_package_file()
    {
        var http = server.CreateClient();
        await server.HealthAsync(http);
        var answer = await http.GetAsync("/kasa/kiosk/dosya/bekci.ps1");
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Equal(KioskWebEndpoints.KioskPackageFor(KioskWebApp.Kasa, (byte[]?)null).Find("bekci.ps1")!.Content,
            await answer.Content.ReadAsByteArrayAsync());
    }
}
