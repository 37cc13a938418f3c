using System;

using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Connections;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Fiş numarasının o an yürürlükteki belge modu ile uyumlu olup olmadığını
/// denetler.
/// </summary>
public sealed class FiscalModeGuard
{
    private readonly FiscalRuntime runtime;
    private readonly ServerLicense license;
    private readonly bool development;
    private readonly IOptions<FiscalServerOptions> serverOptions;

    /// <summary>
    /// Message shown when the mode changed while the receipt was being issued.
    /// </summary>
    public const string ModeChanged =
        "Fiş kesilirken yazarkasa ayarı değişti; fiş geçerli sayılmadı. Fişi yeniden deneyin.";

    public FiscalModeGuard(
        FiscalRuntime runtime,
        ServerLicense license,
        IHostEnvironment environment,
        IOptions<FiscalServerOptions> serverOptions)
    {
        this.runtime = runtime;
        this.license = license;
        this.serverOptions = serverOptions;
        // The flag also turns true in production when AllowSimulatorInProduction is set, so it
        // means "simulator receipts allowed" rather than strictly development.
        development = environment.IsDevelopment()
            || environment.IsEnvironment("DeployDev")
            || serverOptions.Value.AllowSimulatorInProduction;
    }

    /// <summary>
    /// Bekleyen siparişler varken belge modu değişikliğinin engellenip
    /// engellenmeyeceği (sunucu ayarından okunur).
    /// </summary>
    public bool BlockModeChangeWithPendingOrders =>
        serverOptions.Value.BlockModeChangeWithPendingOrders;

    /// <summary>
    /// Lisans deneme sürümü değilse, mali bağlantı kapatılmamışsa ve etkin
    /// belge modu WithDevice ise true.
    /// </summary>
    public bool BindsToDevice =>
        !license.IsTrial && !license.FiscalLinkClosed
        && runtime.EffectiveMode == Contracts.Connections.FiscalMode.Device;

    /// <summary>
    /// Belge modu uyumsuzluğunun reason metni; null = uyumlu. Simülatör öneki
    /// taşıyan fiş yalnız geliştirmede (veya <c>AllowSimulatorInProduction</c>
    /// ile) kabul edilir.
    /// </summary>
    public string Mismatch(string receiptNo, bool deviceRequired)
    {
        var kind = Contracts.Fiscal.FiscalReceiptNumbering.Classify(receiptNo);
        // A number that classifies as None is never checked against the mode.
        if (kind == Contracts.Fiscal.ReceiptNumberKind.Information)
        {
            return null;
        }

        // The prefix test runs before any mode check, so a simulator-prefixed number is judged
        // only by the development flag and never by the effective mode.
        if (receiptNo.TrimStart().StartsWith(
                Contracts.Fiscal.FiscalReceiptNumbering.SimulatorPrefix,
                StringComparison.OrdinalIgnoreCase))
        {
            return development
                ? null
                : "Fiş numarası belge modu ile uyumlu değil.";
        }

        // An e-invoice number is accepted regardless of mode when the fiscal link is closed and no
        // device is demanded.
        if (kind == Contracts.Fiscal.ReceiptNumberKind.Fiscal
            && !deviceRequired
            && license.FiscalLinkClosed)
        {
            return null;
        }

        var mode = runtime.EffectiveMode;
        // A required device, or the WithDevice mode, rejects every numbered receipt here,
        // including e-invoice numbers, unless the e-invoice exception above already returned.
        if (deviceRequired || mode == Contracts.Connections.FiscalMode.Device)
        {
            return DeviceRequired;
        }

        // Only matching kind and mode pairs pass; any other pairing gets the mismatch text.
        return kind switch
        {
            Contracts.Fiscal.ReceiptNumberKind.Fiscal
                when mode is Contracts.Connections.FiscalMode.NoDevice => null,
            Contracts.Fiscal.ReceiptNumberKind.Training
                when mode is Contracts.Connections.FiscalMode.Training => null,
            _ => "Fiş numarası belge modu ile uyumlu değil.",
        };
    }

    /// <summary>
    /// Refuses a settings change (with the pending orders named) while orders still wait for their
    /// receipt, when the server setting asks for that.
    /// </summary>
    public async Task EnsureSafeToChangeAsync(PosDbContext db, CancellationToken ct)
    {
        if (!BlockModeChangeWithPendingOrders) return;
        var open = await db.Orders.AsNoTracking()
            .Where(o => (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid)
                && (o.FiscalDeviceRequired || o.FiscalSaleAttempt > 0 || o.FiscalRecoveryRequired))
            .OrderBy(o => o.OrderNo)
            .Select(o => o.OrderNo)
            .Take(10)
            .ToListAsync(ct);
        if (open.Count > 0)
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                ["mode"] = [string.Format(ConnectionsService.PendingFiscalSaleMessage, string.Join(", ", open))],
            });
    }

    public static string DeviceRequired =>
        Galvotec.Pos.Core.Common.DomainMessages.Get(
            Galvotec.Pos.Core.Common.ErrorCodes.FiscalReceiptRequired);
}
