/*
 * Runs a one-off background check of the fiscal device when the host starts, so startup does not
 * wait on it, and disposes the device when the host stops. The check uses the injected
 * FiscalRuntime, or else one resolved from a DI scope, and reads polling options from
 * configuration. When a scope factory exists, it first reloads the saved settings from the
 * database. It then connects and waits up to five times and logs the state the device settles in.
 * The shutdown token source links the two paths: StopAsync cancels it, which ends any wait still
 * running in the check.
 */
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Fiscal;

public sealed class FiscalDeviceHostedService(IFiscalDevice device,
    ILogger<FiscalDeviceHostedService> logger,
    FiscalRuntime? runtime = null,
    IServiceScopeFactory? scopes = null) : IHostedService
{
    private readonly CancellationTokenSource shutdown = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The task is not awaited and gets no token, so StartAsync returns at once; Probe catches
        // its own failures, apart from the scope and option lookups that run before its try block.
        _ = Task.Run(Probe, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling before disposing makes a running Probe end through the caught
        // OperationCanceledException rather than keep using a disposed device.
        shutdown.Cancel();
        await device.DisposeAsync();
    }

    private async Task Probe()
    {
        // A scope is made only when no runtime was injected and a factory exists; otherwise it is
        // null and the using does nothing.
        using var scope = (runtime is null && scopes is not null) ? scopes.CreateScope() : null;
        var sp = scope?.ServiceProvider;
        // With no scope or no matching section, default DevicePollingOptions are used.
        var opts = sp?.GetService<IConfiguration>()?.GetSection(DevicePollingOptions.Section).Get<DevicePollingOptions>()
                   ?? new DevicePollingOptions();
        var devices = runtime ?? sp!.GetRequiredService<FiscalRuntime>();

        logger.LogInformation("Fiscal device: {Type}", device.GetType().Name);

        bool settled = false;
        try
        {
            // The saved settings are put into force before the device is probed.
            // A database not ready yet leaves the configured settings in force.
            if (scopes is not null)
            {
                try
                {
                    using var settingsScope = scopes.CreateScope();
                    // A scope of its own limits the DbContext to this refresh, separate from the
                    // scope used for options.
                    await devices.RefreshAsync(settingsScope.ServiceProvider.GetRequiredService<Galvotec.Pos.Data.PosDbContext>(), shutdown.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning("Saved fiscal settings could not be read: {Message}", ex.Message);
                }
            }
            // At most five waits of PollInterval each, ending early once the device leaves
            // Disconnected/Connecting or is already connected.
            for (var attempt = 0; attempt < 5 && !settled && device.ConnectionState != FiscalConnectionState.Connected; attempt++)
            {
                // A failed connect leaves the device disconnected; the next attempt tries again.
                try { await device.ConnectAsync(shutdown.Token); }
                catch (FiscalException ex) { logger.LogDebug("Fiscal device connect attempt failed: {Message}", ex.Message); }
                // settled takes WaitForAsync's result for a predicate that is true once the state
                // is neither Disconnected nor Connecting.
                settled = await devices.WaitForAsync(opts.PollInterval,
                    () => device.ConnectionState is not FiscalConnectionState.Disconnected and not FiscalConnectionState.Connecting,
                    shutdown.Token);
            }
            // settled also stays false when the device was already Connected before the loop,
            // since the loop body never runs; that case returns here without logging.
            if (!settled) return;

            var health = device.ConnectionState;
            if (health == FiscalConnectionState.Connected)
            {
                // Status is read only from a connected device; any other settled state is logged
                // without querying it.
                var status = await device.GetStatusAsync(shutdown.Token);
                logger.LogInformation("Fiscal device {Port}@{Baud}: {Health} ({Device})",
                    status.IsConnected ? "açık" : "kapalı", opts.Baud,
                    status.LastErrorMessage ?? "bağlı",
                    $"{device.Info.Vendor} {device.Info.Model} {device.Info.SerialNo}");
            }
            else
                logger.LogInformation("Fiscal device {Port}@{Baud}: {Health}",
                    opts.Port, opts.Baud, health);
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any other failure is logged as a warning and not rethrown, so the background task
            // never ends faulted from here.
            logger.LogWarning("Fiscal device bağlantı kontrolü hatası: {Message}", ex.Message);
        }
    }
}
