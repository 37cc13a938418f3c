using System.Net;
using System.Security.Claims;
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Core.Entities;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Seed;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>
/// The real Program, started with the README's settings (environment Sqlite: the SQLite stand-in,
/// demo data) on a data folder of its own. The start sets the process-wide field encryption, so
/// these tests run in its collection.
/// </summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class SqliteStartTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    public sealed class Server : WebApplicationFactory<Program>
    {
        private readonly string _data = Directory.CreateTempSubdirectory("galvotec-server-").FullName;
        private RegisterDeviceResponse? _device;

        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
            .UseEnvironment("Sqlite")
            .UseSetting("Pos:DataDirectory", _data)
            .UseSetting("ConnectionStrings:Pos", "Data Source=" + Path.Combine(_data, "pos.db"));

        /// <summary>
        /// The health answer once the start is over: it creates and seeds the database after the
        /// port opens, and the startup gate answers 503 until then (for good when the start fails).
        /// </summary>
        public async Task<HttpResponseMessage> HealthAsync(HttpClient http)
        {
            HttpResponseMessage health;
            for (var i = 0; (health = await http.GetAsync(PosApi.Routes.Health)).StatusCode == HttpStatusCode.ServiceUnavailable && i < 120; i++)
                await Task.Delay(500);
            return health;
        }

        /// <summary>Signs a demo user in from the one till registered with the demo manager PIN.</summary>
        public async Task<HttpResponseMessage> SignInAsync(HttpClient http, string role, string pin)
        {
            await HealthAsync(http);
            _device ??= await (await http.PostAsJsonAsync("/api/v1/auth/devices",
                    new RegisterDeviceRequest { DeviceName = "Kasa 1", ManagerPin = DbSeeder.DemoPins.Admin }, PosJson.Options))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RegisterDeviceResponse>(PosJson.Options);
            using var users = new HttpRequestMessage(HttpMethod.Get, "/api/v1/auth/login-users");
            users.Headers.Add("X-Device-Id", _device!.DeviceId.ToString());
            users.Headers.Add("X-Device-Secret", _device.DeviceSecret);
            var list = await (await http.SendAsync(users)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
            var userId = list.EnumerateArray().First(u => u.GetProperty("roleName").GetString() == role).GetProperty("id").GetGuid();
            return await http.PostAsJsonAsync("/api/v1/auth/pin-login", new PinLoginRequest
            {
                DeviceId = _device.DeviceId, DeviceSecret = _device.DeviceSecret, UserId = userId, Pin = pin,
            }, PosJson.Options);
        }

        /// <summary>A user whose role holds just these rights, for calls made through DI scopes.</summary>
        public async Task<Guid> UserWithRoleAsync(params Permission[] permissions)
        {
            await HealthAsync(CreateClient());
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var role = new Role("Service test " + Guid.NewGuid().ToString("N")[..8], permissions);
            db.Roles.Add(role);
            var user = new User("Service test", "4826", role.Id, DateTimeOffset.UtcNow);
            db.Users.Add(user);
            await db.SaveChangesAsync();
            return user.Id;
        }

        /// <summary>Set outside an async method, so the ambient HTTP context reaches the test's own calls.</summary>
        public IServiceScope SignIn(Guid userId, Guid? deviceId = null)
        {
            var scope = Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                RequestServices = scope.ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity([
                    new Claim(PosClaimTypes.UserId, userId.ToString()), new Claim(PosClaimTypes.DeviceId, (deviceId ?? Guid.NewGuid()).ToString())], "test")),
            };
            return scope;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (Directory.Exists(_data)) Directory.Delete(_data, recursive: true);
        }
    }

    [Fact]
    public async Task Starts_on_sqlite_answers_health_and_a_demo_user_signs_in_up_to_the_licence_gate()
    {
        var http = server.CreateClient();
        var health = await (await server.HealthAsync(http)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ready", health.GetProperty("phase").GetString());
        Assert.Equal("Healthy", health.GetProperty("entries").GetProperty("database").GetProperty("status").GetString());

        var login = await (await server.SignInAsync(http, DbSeeder.AdminRoleName, DbSeeder.DemoPins.Admin))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>(PosJson.Options);
        Assert.False(string.IsNullOrEmpty(login!.AccessToken));

        // A demo PIN must be changed first; then the token reaches the licence gate, which refuses
        // as there is no licence.
        Assert.True(login.MustChangePin);
        http.DefaultRequestHeaders.Authorization = new("Bearer", login.AccessToken);
        var changed = await (await http.PostAsJsonAsync("/api/v1/auth/change-pin",
                new ChangePinRequest { CurrentPin = DbSeeder.DemoPins.Admin, NewPin = "5837" }, PosJson.Options))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>(PosJson.Options);
        http.DefaultRequestHeaders.Authorization = new("Bearer", changed!.AccessToken);
        var guarded = await http.GetAsync("/api/v1/menu/tax-rates");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, guarded.StatusCode);
        Assert.Equal("license_locked", (await guarded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task A_wrong_pin_is_refused_with_the_problem_response()
    {
        var refused = await server.SignInAsync(server.CreateClient(), DbSeeder.CashierRoleName, "9999");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        var problem = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("pin_incorrect", problem.GetProperty("code").GetString());
        Assert.Equal(4, problem.GetProperty("remainingAttempts").GetInt32());
    }
}
