using System;

using Galvotec.Pos.Server.Integration.Licensing;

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
            || environment.IsEnvironment(ServerLicense.DevEnvironment)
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
        && runtime.EffectiveMode == Contracts.Connections.FiscalMode.WithDevice;

    /// <summary>
    /// Belge modu uyumsuzluğunun reason metni; null = uyumlu. Simülatör öneki
    /// taşıyan fiş yalnız geliştirmede (veya <c>AllowSimulatorInProduction</c>
    /// ile) kabul edilir.
    /// </summary>
    public string Mismatch(string receiptNo, bool deviceRequired)
    {
        var kind = Contracts.Fiscal.FiscalReceiptNumbering.Classify(receiptNo);
        // A number that classifies as None is never checked against the mode.
        if (kind == Contracts.Fiscal.ReceiptNumberKind.None)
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
        if (kind == Contracts.Fiscal.ReceiptNumberKind.EInvoice
            && !deviceRequired
            && license.FiscalLinkClosed)
        {
            return null;
        }

        var mode = runtime.EffectiveMode;
        // A required device, or the WithDevice mode, rejects every numbered receipt here,
        // including e-invoice numbers, unless the e-invoice exception above already returned.
        if (deviceRequired || mode == Contracts.Connections.FiscalMode.WithDevice)
        {
            return DeviceRequired;
        }

        // Only matching kind and mode pairs pass; any other pairing gets the mismatch text.
        return kind switch
        {
            Contracts.Fiscal.ReceiptNumberKind.EInvoice
                when mode is Contracts.Connections.FiscalMode.EInvoice => null,
            Contracts.Fiscal.ReceiptNumberKind.Simulator
                when mode is Contracts.Connections.FiscalMode.Simulator => null,
            _ => "Fiş numarası belge modu ile uyumlu değil.",
        };
    }

    public static string DeviceRequired =>
        Galvotec.Pos.Core.Common.DomainMessages.Get(
            Galvotec.Pos.Core.Common.DomainMessageIds.FISCAL_DEVICE_QUOTA_REQUIRED);
}
