/*
 * Starts the POS server: Main either runs a command-line subcommand and returns its exit code, or
 * builds and runs an ASP.NET Core host. The host gets options, logging, Kestrel limits and TLS
 * listeners, trust and domain services, JWT authentication, rate limiting, SignalR, health checks,
 * a middleware pipeline and the endpoint groups. Configuration sections are bound twice: as
 * IOptions for services, and as eager snapshots (posOptions, databaseOptions, securityOptions) for
 * decisions made while the host is built. The data and secrets directories are resolved before any
 * registration, because the log path, key store, certificates, backups and connection string
 * depend on them. WriteProblemAsync gives authentication challenges, forbidden responses and
 * rate-limit rejections the same problem body the exception handler produces.
 */
using System.Security.Claims;
using System.Threading.RateLimiting;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.CallerId;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Reservations;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Promotions;
using Galvotec.Pos.Server.Purchasing;
using Galvotec.Pos.Server.Reporting;
using Galvotec.Pos.Server.Import;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Update;
using Galvotec.Pos.Server.Insights;
using Galvotec.Pos.Server.Health;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Licensing.Tamper;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Serilog;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.IdentityModel.Tokens;
using Galvotec.Pos.Contracts.Naming;

public class Program
{
    /// <summary>
    /// The exit code is the subcommand's code when the CLI handled the arguments; otherwise it is
    /// Environment.ExitCode read after the host stops.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Managed assembly'lerin yalnız exe'nin dizininden yüklenmesini sağlar.
        DllSearchHardening.Apply();

        // Komut satırı alt komutları (kurulum, onarım vb.) burada işlenip çıkılır;
        // hiçbiri eşleşmezse normal sunucu süreci kurulur.
        if (args.Length > 0)
        {
            // When handled is false, the same args still reach the web host builder below, so
            // command-line configuration overrides keep working.
            var (handled, code) = await Cli.TryRunAsync(args);
            if (handled)
                return code;
        }

        // Under a Windows service the content root is pinned to the executable's directory; null
        // keeps the builder's default content root.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = WindowsServiceHelpers.IsWindowsService()
                ? AppContext.BaseDirectory
                : null,
        });

        // Hizmet altında ömür Windows'un SCM'siyle senkron olsun.
        builder.Services.AddWindowsService(o => o.ServiceName = WireNames.Host.ServiceName);
        // Registered after AddWindowsService, so when a single IHostLifetime is resolved this
        // later registration is the one used; this applies only when running as a service on
        // Windows.
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            builder.Services.AddSingleton<IHostLifetime, PreshutdownServiceLifetime>();
        }

        // Yapılandırma bölümleri seçenek türlerine bağlanır.
        builder.Services.Configure<PosServerOptions>(builder.Configuration.GetSection(WireNames.Host.ConfigSection));
        // The Fiscal, Delivery and Loyalty sections exist only as IOptions; nothing in this method
        // reads them directly.
        builder.Services.Configure<DatabaseOptions>(builder.Configuration.GetSection(WireNames.Host.DatabaseSection));
        builder.Services.Configure<SecurityOptions>(builder.Configuration.GetSection(WireNames.Host.SecuritySection));
        builder.Services.Configure<FiscalServerOptions>(builder.Configuration.GetSection(WireNames.Host.Fiscal));
        builder.Services.Configure<DeliveryOptions>(builder.Configuration.GetSection(WireNames.Host.Delivery));
        builder.Services.Configure<LoyaltyOptions>(builder.Configuration.GetSection(WireNames.Host.Loyalty));

        // A missing section yields null from Get, so defaults are used instead. These snapshots
        // are fixed for the host's lifetime, so Kestrel limits and rate-limit permits do not
        // follow later configuration changes.
        var posOptions = builder.Configuration.GetSection(WireNames.Host.ConfigSection).Get<PosServerOptions>()
            ?? new PosServerOptions();
        var databaseOptions = builder.Configuration.GetSection(WireNames.Host.DatabaseSection).Get<DatabaseOptions>()
            ?? new DatabaseOptions();
        var securityOptions = builder.Configuration.GetSection(WireNames.Host.SecuritySection).Get<SecurityOptions>()
            ?? new SecurityOptions();
        // Created immediately because logs, keys, certificates and backups are all placed under
        // this directory by registrations below.
        var dataDirectory = ServerPaths.ForServer(
            posOptions.DataDirectory,
            WindowsServiceHelpers.IsWindowsService(),
            builder.Environment.ContentRootPath);
        Directory.CreateDirectory(dataDirectory);
        var secretsDirectory = ServerConfiguration.SecretsDirectory(
            builder.Configuration, builder.Environment.IsDevelopment(), WindowsServiceHelpers.IsWindowsService());
        // The runtime connection string is resolved with the secrets directory, so it is known
        // before the database locality check and the DbContext registration.
        var connectionString = ServerConfiguration.RuntimeConnectionString(builder.Configuration, secretsDirectory);

        // JWT imzası için gizli anahtar kurulumun yazdığı secrets/ altından okunur.
        var jwtKey = SetupSecrets.TryRead(secretsDirectory, SetupSecrets.JwtKeyName);
        // A SQLite stand-in database is a file on this machine.
        if (!databaseOptions.IsSqlite)
            SqlLocality.EnsureLocal(connectionString, databaseOptions.AllowRemoteSql);

        // GetRequiredService means a HealthLogSink registration must exist in the container, or
        // creating the logger throws. The SignalR override is more specific than the Microsoft
        // one, so SignalR logs only Fatal events while other Microsoft sources log Warning and
        // above.
        builder.Services.AddSerilog((services, cfg) =>
        {
            cfg.ReadFrom.Configuration(builder.Configuration)
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.AspNetCore.SignalR", Serilog.Events.LogEventLevel.Fatal)
                .Enrich.FromLogContext()
                .WriteTo.Sink(services.GetRequiredService<HealthLogSink>());
            if (posOptions.FileLogging)
            {
                // The file rolls daily or on reaching 20 MB, whichever comes first, and keeps at
                // most 31 files. shared: true lets more than one process append to the same file.
                cfg.WriteTo.File(
                    Path.Combine(dataDirectory, WireNames.Host.Logs, WireNames.Host.ServerLogFile),
                    fileSizeLimitBytes: 20_000_000,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 31,
                    outputTemplate: WireNames.Host.LogOutputTemplate);
            }
            // Console output is added only in Development; other environments rely on the
            // configured sinks, the health sink and the optional file.
            if (builder.Environment.IsDevelopment())
            {
                cfg.WriteTo.Console(outputTemplate: WireNames.Host.ConsoleOutputTemplate);
            }
        });

        // Fixed limits: 32 KB of headers in total, an 8 KB request line, 500 concurrent
        // connections and 15 seconds to receive headers; only the body size comes from
        // configuration.
        builder.WebHost.ConfigureKestrel((context, kestrel) =>
        {
            kestrel.AddServerHeader = false; // kurumsal başlık sızdırmasın
            kestrel.Limits.MaxRequestBodySize = securityOptions.MaxRequestBodyBytes;
            kestrel.Limits.MaxRequestHeadersTotalSize = 32 * 1024;
            kestrel.Limits.MaxRequestLineSize = 8 * 1024;
            kestrel.Limits.MaxConcurrentConnections = 500;
            kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);

            var tls = securityOptions.Https;
            // HTTPS etkinse sertifikalı uç açılır; isteğe bağlı HTTP portu yalnız loopback'e bağlanır.
            if (tls.Enabled)
            {
                // Binds Kestrel's endpoint configuration to an empty configuration, so the
                // listeners come from the Listen calls below rather than from configuration. When
                // HTTPS is disabled none of this runs and the default URLs apply.
                kestrel.Configure(new ConfigurationBuilder().Build());
                // The certificate comes from the same CertificateProvider singleton that is
                // registered under dataDirectory further down.
                var certificate = kestrel.ApplicationServices.GetRequiredService<CertificateProvider>().GetOrCreate();
                // A blank BindAddress listens on every IPv4 interface; a malformed address makes
                // IPAddress.Parse throw, which stops startup.
                var ip = string.IsNullOrWhiteSpace(tls.BindAddress)
                    ? System.Net.IPAddress.Any
                    : System.Net.IPAddress.Parse(tls.BindAddress);
                kestrel.Listen(ip, tls.Port, listen => listen.UseHttps(certificate));
                // Zero or a negative value leaves the plain HTTP listener off, so only the TLS
                // port is open.
                if (tls.LoopbackHttpPort > 0)
                {
                    kestrel.Listen(System.Net.IPAddress.Loopback, tls.LoopbackHttpPort);
                }
            }
        });

        builder.Services.AddSingleton(TimeProvider.System);
        // With Ignore, a faulted background service does not stop the host, and the HTTP server
        // keeps serving.
        builder.Services.Configure<HostOptions>(o =>
            // Arka plan servisinin hatası sunucuyu durdurmaz.
            o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);

        builder.Services.AddMemoryCache();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddProblemDetails();
        builder.Services.AddExceptionHandler<PosExceptionHandler>();
        // The same PosJson settings are applied to the SignalR payload serializer further down, so
        // REST and hub messages share one JSON shape.
        builder.Services.ConfigureHttpJsonOptions(o => Galvotec.Pos.Contracts.PosJson.Configure(o.SerializerOptions));

        // Güven altyapısı: anahtarlar ve ağ izinleri.
        builder.Services.AddSingleton(_ => new KeyStore(
            dataDirectory,
            _.GetRequiredService<Microsoft.Extensions.Logging.ILogger<KeyStore>>()));
        builder.Services.AddSingleton(_ => new CertificateProvider(
            dataDirectory,
            _.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CertificateProvider>>()));
        // Backups live in a fixed subdirectory of the data directory.
        builder.Services.AddSingleton(new BackupDirectory(Path.Combine(dataDirectory, WireNames.BackupsDir)));
        // A missing or blank secret becomes a null key; otherwise the trimmed text is
        // Base64-decoded, and malformed Base64 throws FormatException and aborts startup.
        builder.Services.AddSingleton(new JwtKeySource(string.IsNullOrWhiteSpace(jwtKey)
            ? null
            : Convert.FromBase64String(jwtKey.Trim())));
        builder.Services.AddSingleton<JwtTokenService>();
        // Built from the bound IOptions value, not the snapshot, and created once because it is a
        // singleton.
        builder.Services.AddSingleton(sp =>
            new NetworkAccess(sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<SecurityOptions>>().Value.AllowedNetworks));
        builder.Services.AddSingleton<IpThrottle>();
        builder.Services.AddSingleton<Galvotec.Pos.Server.Infrastructure.SettingsCache>();
        builder.Services.AddSingleton<Galvotec.Pos.Server.Infrastructure.BusinessClock>();
        builder.Services.AddSingleton<SessionCache>();
        builder.Services.AddSingleton<PosEventPublisher>();
        builder.Services.AddSingleton<HubConnectionRegistry>();
        builder.Services.AddSingleton<BillPrintThrottle>();
        builder.Services.Configure<PairingOptions>(builder.Configuration.GetSection(WireNames.Host.PairingSection));
        // Eş cihaz güven üçlüsü: kalıcı eşleştirme + garson kurma PIN'i + cihaz yetenekleri
        builder.Services.AddSingleton<DevicePairing>();
        builder.Services.AddSingleton<GarsonSetupCodes>();
        builder.Services.AddSingleton<ClientCapabilities>();
        // The factory returns the already-registered singleton, so the instance injected elsewhere
        // is the same one the host starts and stops.
        builder.Services.AddHostedService(on => on.GetRequiredService<ClientCapabilities>());

        IntegrationSetup.AddPosIntegrations(builder.Services, builder.Configuration, builder.Environment, dataDirectory, secretsDirectory);

        // IAuditContext forwards to the scoped AuditContext, so both resolve to one instance per
        // request scope.
        builder.Services.AddScoped<AuditContext>();
        builder.Services.AddScoped<IAuditContext>(sp => sp.GetRequiredService<AuditContext>());
        // The provider is chosen by IsSqlite; only SQL Server gets a 30-second command timeout.
        // StockMovementInterceptor is resolved with GetRequiredService, so it must be registered
        // in the container or creating a context throws.
        builder.Services.AddDbContext<PosDbContext>((sp, o) =>
            (databaseOptions.IsSqlite
                ? o.UseSqlite(connectionString)
                : o.UseSqlServer(connectionString, sql => sql.CommandTimeout(30)))
             .AddInterceptors(sp.GetRequiredService<StockMovementInterceptor>()),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        builder.Services.AddScoped<ApprovalService>();
        builder.Services.AddScoped<OpContextFactory>();
        builder.Services.AddScoped<AuthService>();
        // Ayarlar güvenliği: kurtarma kodu + hesap-yok sıfırlaması.
        PinRecoverySetup.AddPinRecovery(builder.Services);
        builder.Services.AddScoped<MenuService>();
        ProductAvailabilityEndpoints.AddProductAvailability(builder.Services);
        NotificationEndpoints.AddNotificationSummary(builder.Services);
        builder.Services.AddScoped<CashService>();
        builder.Services.AddScoped<CashOpsService>();
        builder.Services.AddScoped<OrderService>();
        builder.Services.AddScoped<ReportService>();
        builder.Services.AddScoped<IntegrityService>();
        builder.Services.AddScoped<BackupService>();
        builder.Services.AddScoped<BackupFilesService>();
        // When SeedDemoData is set, the demo restaurant name replaces the configured
        // RestaurantName.
        builder.Services.AddSingleton(new Galvotec.Pos.Server.Services.DatabaseConnectionInfo(
            connectionString,
            ServerConfiguration.MigrationConnectionString(builder.Configuration, connectionString, null),
            databaseOptions.SeedDemoData ? WireNames.Host.DemoRestaurantName : databaseOptions.RestaurantName));
        builder.Services.AddSingleton<MaintenanceMode>();
        builder.Services.AddSingleton<BackupKeyRing>();
        builder.Services.AddSingleton<BackupTrigger>();
        CloudBackupUploaderSetup.AddPosCloudBackupUploader(builder.Services, builder.Configuration);
        UpdateSetup.AddPosUpdates(builder.Services, builder.Configuration, dataDirectory, WindowsServiceHelpers.IsWindowsService());
        InsightsSetup.AddPosInsights(builder.Services, builder.Configuration);
        HealthSetup.AddPosHealth(builder.Services, builder.Configuration, dataDirectory);
        builder.Services.AddScoped<BackupManager>();
        builder.Services.AddScoped<CustomerAccountService>();

        builder.Services.AddScoped<ImportService>();
        builder.Services.AddSingleton<BackupScheduler>();
        // Same pattern as ClientCapabilities: one BackupScheduler instance is both injectable and
        // run as a hosted service.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<BackupScheduler>());
        DatabaseAdminSetup.AddPosDatabaseAdmin(builder.Services, builder.Configuration);
        DatabaseRecoverySetup.AddPosDatabaseRecovery(builder.Services, builder.Configuration);

        ReservationEndpoints.AddPosReservations(builder.Services);
        CallerIdEndpoints.AddPosCallerId(builder.Services);
        InventorySetup.AddPosInventory(builder.Services, builder.Environment);
        PurchasingSetup.AddPosPurchasing(builder.Services);
        ExecReportSetup.AddPosExecReports(builder.Services);
        IdempotencySetup.AddPosIdempotency(builder.Services);

        PromotionSetup.AddPosPromotions(builder.Services);

        QrMenuSetup.AddPosQrMenu(builder.Services, builder.Configuration, dataDirectory);

        builder.Services
            .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o =>
            {
                // Keeps claim types exactly as they appear in the token instead of mapping them to
                // the longer framework claim URIs.
                o.MapInboundClaims = false;
                o.RequireHttpsMetadata = false;
                o.Events = new JwtBearerEvents
                {
                    // SignalR WebSocket bağlantısında belirteç sorgu dizesinden okunur.
                    OnMessageReceived = ctx =>
                    {
                        // A query-string token is accepted only for paths under the hub route;
                        // every other request must send it in the Authorization header.
                        var accessToken = ctx.Request.Query["access_token"];
                        if (!string.IsNullOrEmpty(accessToken) &&
                            ctx.HttpContext.Request.Path.StartsWithSegments(WireNames.Host.Hubs))
                        {
                            ctx.Token = accessToken;
                        }
                        return Task.CompletedTask;
                    },
                    OnChallenge = async ctx =>
                    {
                        // HandleResponse suppresses the handler's default challenge response, so
                        // the status code and body come only from WriteProblemAsync.
                        ctx.HandleResponse();
                        await WriteProblemAsync(ctx.HttpContext, Messages.Rejections.AuthRequired);
                    },
                    OnForbidden = ctx => WriteProblemAsync(ctx.HttpContext, Messages.Rejections.ForbiddenGeneric),
                };
            });
        // Validation parameters are taken from the JwtTokenService singleton when the bearer
        // options are first built, so issuing and validating tokens use one source.
        builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<JwtTokenService>((o, jwt) => o.TokenValidationParameters = jwt.ValidationParameters);

        builder.Services.AddAuthorization(o => PermissionPolicies.AddPosPolicies(o));

        builder.Services.AddRateLimiter(o =>
        {
            // This code is set before OnRejected runs, but WriteProblemAsync then sets the status
            // from the mapped problem, so the final code depends on that mapping.
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Genel tavan (IP başına dakika); uçlara özel sıkı tavan (auth).
            o.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(ctx =>
                RateLimitPartition.GetFixedWindowLimiter(IpThrottle.KeyFor(ctx), _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = Math.Max(10, securityOptions.RateLimit.GeneralPerMinute),
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0,
                }));
            // The "auth" policy applies only to endpoints that opt in by name, on top of the
            // global limit. Both limits are floored: an AuthPerMinute of 0 still allows 1 request
            // per minute, and a GeneralPerMinute of 3 still allows 10. QueueLimit 0 rejects excess
            // requests at once instead of delaying them.
            o.AddPolicy("auth", ctx => RateLimitPartition.GetFixedWindowLimiter(IpThrottle.KeyFor(ctx), _ =>
                new FixedWindowRateLimiterOptions
                {
                    PermitLimit = Math.Max(1, securityOptions.RateLimit.AuthPerMinute),
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0,
                }));
            o.OnRejected = (ctx, _) => new ValueTask(WriteProblemAsync(ctx.HttpContext, Messages.Rejections.TooManyRequests));
        });

        builder.Services.AddSignalR(h =>
            {
                // Hub messages are capped at 32 KB, and detailed errors are off, so exception text
                // is not sent to hub clients.
                h.MaximumReceiveMessageSize = 32 * 1024;
                h.EnableDetailedErrors = false;
            })
            .AddJsonProtocol(o => Galvotec.Pos.Contracts.PosJson.Configure(o.PayloadSerializerOptions));

        // The migration connection string is computed with the same arguments as for
        // DatabaseConnectionInfo above.
        ServerStartupSetup.AddPosStartup(builder.Services, builder.Configuration, new ServerInitializerSettings(
            databaseOptions,
            connectionString,
            ServerConfiguration.MigrationConnectionString(builder.Configuration, connectionString, null),
            dataDirectory));

        // A fiscal or backup failure reports Degraded rather than Unhealthy, and each check gives
        // up after 10 seconds; the database check uses the default failure status.
        builder.Services.AddHealthChecks()
            .AddDbContextCheck<PosDbContext>(WireNames.Host.Database)
            .AddCheck<FiscalHealthCheckAdapter>(WireNames.Host.FiscalCheck, HealthStatus.Degraded, timeout: TimeSpan.FromSeconds(10))
            .AddCheck<BackupHealthCheck>(WireNames.Host.Backup, HealthStatus.Degraded, timeout: TimeSpan.FromSeconds(10));
        builder.Services.AddOpenApi();
        // Called after every hosted service above has been registered, so all of them are already
        // in the collection it receives.
        ServerStartupSetup.DeferApplicationHostedServices(builder.Services, builder.Configuration, builder.Environment);

        var app = builder.Build();

        // Order matters: the exception handler runs first so it wraps everything below. Startup,
        // maintenance and network gates reject requests before routing. The rate limiter follows
        // routing so per-endpoint policies such as "auth" apply. Session validation sits between
        // authentication and authorization, and the license gate runs last, when the endpoint and
        // the user are already known.
        app.UseExceptionHandler();
        app.UseMiddleware<SecurityHeadersMiddleware>();
        app.UseMiddleware<StartupGateMiddleware>();
        app.UseMiddleware<MaintenanceMiddleware>();
        app.UseMiddleware<NetworkAccessMiddleware>();
        app.UseRouting();
        app.UseRateLimiter();
        app.UseAuthentication();
        app.UseMiddleware<SessionValidationMiddleware>();
        app.UseAuthorization();
        app.UseMiddleware<LicenseGateMiddleware>();

        if (app.Environment.IsDevelopment())
        {
            // The OpenAPI document is exposed only in Development, without authentication.
            app.MapOpenApi("/openapi/{documentName}.json").AllowAnonymous().LicenseExempt();
        }

        // The body adds the startup phase, the server version and the elapsed startup time rounded
        // to one decimal (12.34 becomes 12.3), plus each check's status and description.
        app.MapHealthChecks(WireNames.Host.HealthReady, new HealthCheckOptions
        {
            ResponseWriter = (http, report) =>
            {
                http.Response.ContentType = WireNames.Host.JsonMedia;
                var state = http.RequestServices.GetRequiredService<ServerStartupState>();
                var payload = new
                {
                    status = report.Status.ToString(),
                    phase = ServerStartupState.PhaseName(state.Phase),
                    version = ServerVersion.Informational,
                    elapsedSeconds = Math.Round(state.ElapsedSeconds, 1),
                    entries = report.Entries.ToDictionary(
                        entry => entry.Key,
                        entry => new { status = entry.Value.Status.ToString(), description = entry.Value.Description }),
                };
                return http.Response.WriteAsJsonAsync(payload);
            },
        }).AllowAnonymous().LicenseExempt();
        // The hub is exempt from the license gate but not anonymous; clients authenticate with the
        // query-string token handled above.
        app.MapHub<PosHub>(WireNames.Host.Hubs).LicenseExempt();

        // Each extension method adds one feature's routes; the order of these calls does not
        // change how a request is routed.
        app.MapSystemEndpoints();
        app.MapAuthEndpoints();
        app.MapPinRecoveryEndpoints();
        app.MapDeviceEndpoints();
        app.MapMenuEndpoints();
        app.MapFloorEndpoints();
        app.MapReservationEndpoints();
        app.MapCallerIdEndpoints();
        app.MapEasySetupEndpoints();
        app.MapOrderEndpoints();
        app.MapCustomerEndpoints();
        app.MapCashEndpoints();
        app.MapReportEndpoints();
        app.MapUserEndpoints();
        app.MapSettingsEndpoints();
        app.MapIntegrationEndpoints(app.Environment);
        app.MapInventoryEndpoints();
        app.MapPurchasingEndpoints();
        app.MapExecReportEndpoints();
        app.MapBranchEndpoints();
        app.MapBackupEndpoints();
        app.MapCustomerDisplayEndpoints();
        app.MapImportEndpoints();
        app.MapPromotionEndpoints();
        app.MapProductAvailabilityEndpoints();
        app.MapNotificationEndpoints();
        app.MapQrMenuEndpoints();
        app.MapPosUpdates();
        app.MapPosInsights();
        app.MapPosHealth();
        // Both web roots come from configuration and are null when their key is missing.
        app.MapGarsonWebEndpoints(app.Configuration[WireNames.Host.GarsonWebRootKey]);
        app.MapKasaWebEndpoints(app.Configuration[WireNames.Host.KasaWebRootKey]);

        app.Logger.LogInformation(Messages.Startup.ServerStarting, ServerVersion.Informational);

        // RunAsync returns when the host shuts down; for a service, the lifetime registered above
        // ties this to the service control manager.
        await app.RunAsync();
        // This is 0 unless something set Environment.ExitCode during the run.
        return Environment.ExitCode;
    }

    // Kimlik doğrulama, yetki ve hız sınırı retlerini ortak sorun biçiminde yazar.
    internal static Task WriteProblemAsync(HttpContext http, string messageKey)
    {
        // Once the response has started, its headers and status can no longer change, so the
        // rejection is left as it is.
        if (http.Response.HasStarted)
            return Task.CompletedTask;

        // The message key goes through the same exception mapping the global handler uses, so
        // rejections and domain errors share status codes and body shape.
        var problem = PosExceptionHandler.Map(new DomainException(messageKey), out _);
        problem.Instance = http.Request.Path;
        problem.TraceId = http.TraceIdentifier;
        // If the mapping gives no status, 500 is used.
        http.Response.StatusCode = problem.Status ?? 500;
        // Written with the shared PosJson options and the problem content type, matching the
        // handler's output.
        return http.Response.WriteAsJsonAsync(problem, Galvotec.Pos.Contracts.PosJson.Options, WireNames.Host.ProblemJsonMedia);
    }
}
