using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Seed;
using Galvotec.Stubs.LicenseCloud;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>
/// Jobs the licence gate leaves open, on one server started as <see cref="SqliteStartTests"/> does,
/// with the licence cloud stand-in in-process; the demo manager signs in once, PIN changed.
/// </summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class SqliteOpenJobsTests(SqliteOpenJobsTests.Server server) : IClassFixture<SqliteOpenJobsTests.Server>
{
    private const string ManagerPin = "5837";

    public sealed class Server : IDisposable
    {
        private readonly SqliteStartTests.Server _start = new();
        private readonly LicenseCloudStandIn _cloud = new(FreePort());
        private HttpClient? _manager;

        public Server()
        {
            _cloud.Start();
            App = _start.WithWebHostBuilder(b => b
                .UseSetting("Licensing:CloudBaseUrl", _cloud.BaseAddress.ToString())
                .UseSetting("Licensing:StoreBaseUrl", _cloud.BaseAddress.ToString()));
        }

        public WebApplicationFactory<Program> App { get; }

        /// <summary>A client signed in as the demo manager, PIN changed, the approval PIN sent.</summary>
        public async Task<HttpClient> ManagerAsync()
        {
            if (_manager is not null) return _manager;
            var http = App.CreateClient();
            var login = await (await _start.SignInAsync(http, DbSeeder.AdminRoleName, DbSeeder.DemoPins.Admin))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>(PosJson.Options);
            http.DefaultRequestHeaders.Authorization = new("Bearer", login!.AccessToken);
            var changed = await (await http.PostAsJsonAsync("/api/v1/auth/change-pin",
                    new ChangePinRequest { CurrentPin = DbSeeder.DemoPins.Admin, NewPin = ManagerPin }, PosJson.Options))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>(PosJson.Options);
            http.DefaultRequestHeaders.Authorization = new("Bearer", changed!.AccessToken);
            http.DefaultRequestHeaders.Add(PosApi.ApprovalPinHeader, ManagerPin);
            return _manager = http;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _start.Dispose();
            _cloud.Dispose();
        }
    }

    private static async Task<string?> CodeOf(HttpResponseMessage response)
        => (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString();

    [Fact]
    public async Task Backup_now_reports_backup_failed()
    {
        var http = await server.ManagerAsync();
        var backup = await http.PostAsJsonAsync(PosApi.Routes.Backups,
            new CreateBackupRequest { Password = "correct-horse-battery" }, PosJson.Options);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, backup.StatusCode);
        Assert.Equal("backup_failed", await CodeOf(backup));
    }

    [Fact]
    public async Task A_saved_fiscal_mode_is_read_back()
    {
        var http = await server.ManagerAsync();
        (await http.PutAsJsonAsync("/api/v1/connections/fiscal",
            new UpdateFiscalSettingsRequest { Mode = FiscalMode.Training, Vendor = "Simulator" }, PosJson.Options)).EnsureSuccessStatusCode();
        var fiscal = await http.GetFromJsonAsync<FiscalSettingsDto>("/api/v1/connections/fiscal?probe=false", PosJson.Options);
        Assert.Equal(FiscalMode.Training, fiscal!.Mode);
    }

    [Fact]
    public async Task Activation_with_a_made_up_key_answers_the_stand_ins_refusal()
    {
        var http = await server.ManagerAsync();
        var activate = await http.PostAsJsonAsync("/api/v1/license/activate",
            new ActivateLicenseRequest { LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" }, PosJson.Options);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, activate.StatusCode);
        Assert.Equal("license_operation_failed", await CodeOf(activate));
    }

    [Fact]
    public async Task Audit_verify_reports_a_valid_chain_over_the_seeded_rows()
    {
        var http = await server.ManagerAsync();
        var result = await http.GetFromJsonAsync<AuditVerifyResultDto>("/api/v1/system/audit/verify", PosJson.Options);
        using var scope = server.App.Services.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<PosDbContext>().AuditLogs.CountAsync();
        Assert.True(result!.IsValid, result.Reason);
        Assert.True(rows > 0);
        Assert.Equal(rows, result.CheckedCount);
    }
}
