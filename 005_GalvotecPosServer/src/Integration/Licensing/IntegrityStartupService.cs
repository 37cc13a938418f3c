/*
 * Runs the server's startup integrity check once as a hosted background service and passes the
 * result to the shared TamperMonitor. It builds the check options from the application base
 * directory, the server component label and the configured release channel. It then runs the
 * blocking check on a thread-pool thread and awaits the monitor's update. Cancellation during
 * shutdown ends quietly, and any other failure is only logged.
 */
using Galvotec.Pos.Licensing.Tamper;
using System.Diagnostics.CodeAnalysis;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Sunucunun açılış bütünlük kontrolü (<c>StartupIntegrity</c>):
/// açılışta bir kez çalışır, sonuç merkezî izleyiciye beslenir.
/// </summary>
public sealed class IntegrityStartupService(TamperMonitor monitor, IConfiguration configuration, ILogger<IntegrityStartupService> logger) : BackgroundService
{
    private readonly TamperMonitor _monitor = monitor;
    private readonly IConfiguration _configuration = configuration;
    private readonly ILogger<IntegrityStartupService> _logger = logger;

    [SuppressMessage("Maintainability", "CA1031:Catch a more specific allowed exception type, or rethrow the exception", Justification = "Açılış kontrolünün hatası sunucuyu durdurmamalı; hata loglanır.")]
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // ProductionChannel combines the licensing assembly with the optional
            // Licensing:ReleaseChannel setting; a missing key passes null to IsProductionChannel.
            var options = new StartupIntegrityOptions
            {
                BaseDirectory = AppContext.BaseDirectory,
                Component = TamperMonitor.ComponentServer,
                IsDebugBuild = TamperMonitor.IsDebugBuild,
                ProductionChannel = StartupIntegrity.IsProductionChannel(
                    typeof(TamperMonitor).Assembly,
                    _configuration["Licensing:ReleaseChannel"]),
            };

            // Dosya okuma ve Authenticode doğrulaması bloklayıcı; arka planda çalıştırılır.
            var result = await Task.Run(
                () => StartupIntegrity.Run(options, _logger), stoppingToken);

            // This is reached only when the check returns; the monitor stores the result as the
            // server's observed signals and re-runs aggregation.
            await _monitor.SetServerResultAsync(result);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // If the check throws, SetServerResultAsync is never called, so the monitor keeps its
            // default empty server signals.
            _logger.LogWarning(ex, "Terminal denetim tezgâhı açılış denetimi başarısız");
        }
    }
}
