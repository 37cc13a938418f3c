using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Forwards every <see cref="IFiscalDevice"/> call to an <see cref="IFiscalDevice"/>
/// that can be replaced at runtime without rebuilding the DI graph.
/// <see cref="Inner"/> is the only mutable state here and it is read fresh per call,
/// so a swap takes effect on the next operation.
/// </summary>
/// <remarks>
/// Capability interfaces are reached through the static
/// <see cref="AbortOf"/>/<see cref="PartialReturnOf"/>/... locators, which unwrap one
/// level to the current <see cref="Inner"/>. Same for
/// <see cref="IFiscalDeviceEDocumentIssuer"/>.
/// </remarks>
public sealed class SwitchableFiscalDevice : IFiscalDevice, IAsyncDisposable, IFiscalSaleRegistry
{
    /// <summary>
    /// Volatile so each forwarded call reads the latest device published by Swap from another
    /// thread.
    /// </summary>
    private volatile IFiscalDevice inner;

    /// <summary>
    /// The initial device is taken as is; later replacements go only through Swap.
    /// </summary>
    public SwitchableFiscalDevice(IFiscalDevice initial) => inner = initial;

    /// <summary>Current concrete device. Volatile read per call — the swap is
    /// picked up without restarting the process.</summary>
    public IFiscalDevice Inner => inner;

    /// <summary>Whether the active device implements <see cref="IFiscalSaleRegistry"/>.</summary>
    public bool SupportsSaleRegistry => inner is IFiscalSaleRegistry;

    /// <summary>Publishes the new device and returns the previous one.</summary>
    public IFiscalDevice Swap(IFiscalDevice next) => Interlocked.Exchange(ref inner, next);

    /// <summary>
    /// Info and state come from whichever device is current, so two reads can describe different
    /// devices after a swap.
    /// </summary>
    public FiscalDeviceInfo Info => inner.Info;
    public FiscalConnectionState ConnectionState => inner.ConnectionState;

    /// <summary>
    /// Forwarding does not connect the new device on swap; a caller must connect after replacing
    /// it.
    /// </summary>
    public Task<FiscalStatus> ConnectAsync(CancellationToken ct = default) => inner.ConnectAsync(ct);

    public Task DisconnectAsync(CancellationToken ct = default) => inner.DisconnectAsync(ct);

    public Task<FiscalStatus> GetStatusAsync(CancellationToken ct = default) => inner.GetStatusAsync(ct);

    /// <summary>
    /// A session opened before a swap stays bound to the old device, while later calls go to the
    /// new one.
    /// </summary>
    public Task<IFiscalSession> OpenSessionAsync(TimeSpan? waitTimeout = null, CancellationToken ct = default)
        => inner.OpenSessionAsync(waitTimeout, ct);

    /// <summary>
    /// Each call reads inner once, so a receipt goes entirely to one device even if a swap happens
    /// mid-flight.
    /// </summary>
    public Task<FiscalResult> ProcessReceiptAsync(FiscalReceipt receipt, CancellationToken ct = default)
        => inner.ProcessReceiptAsync(receipt, ct);

    public Task<FiscalResult> PrintXReportAsync(CancellationToken ct = default) => inner.PrintXReportAsync(ct);

    public Task<FiscalResult> PrintZReportAsync(CancellationToken ct = default) => inner.PrintZReportAsync(ct);

    public Task<FiscalResult> PrintInfoReceiptAsync(InfoReceipt receipt, CancellationToken ct = default)
        => inner.PrintInfoReceiptAsync(receipt, ct);

    /// <summary>Disposes the current device.</summary>
    public ValueTask DisposeAsync() => inner.DisposeAsync();

    // ── IFiscalSaleRegistry (forwarded to the active device) ─────────────
    public Task<FiscalSaleInfo?> GetSaleAsync(string saleKey, CancellationToken ct = default)
        => Current().GetSaleAsync(saleKey, ct);

    /// <summary>
    /// Cancellation throws NotSupportedException, not null, when the active vendor lacks a sale
    /// registry; use RegistryOf to test first.
    /// </summary>
    public Task<FiscalCancelResult> CancelSaleAsync(FiscalCancelRequest request, CancellationToken ct = default)
        => Current().CancelSaleAsync(request, ct);

    /// <summary>
    /// Checked per call rather than at construction, because a swap can replace a cancelling vendor
    /// with one that cannot cancel.
    /// </summary>
    private IFiscalSaleRegistry Current() =>
        inner as IFiscalSaleRegistry
        ?? throw new NotSupportedException(
            $"The active fiscal vendor {inner.Info.Vendor} does not support fiscal cancellation.");

    // ── Capability locators — unwrap ONE level (see class remarks) ───────────
    public static IFiscalPaymentAbort? AbortOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s ? s.Inner as IFiscalPaymentAbort : device as IFiscalPaymentAbort;

    /// <summary>
    /// Unwraps only one level: a switchable device wrapping another switchable device yields null
    /// for these capabilities.
    /// </summary>
    public static IFiscalPartialReturn? PartialReturnOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s ? s.Inner as IFiscalPartialReturn : device as IFiscalPartialReturn;

    /// <summary>
    /// The capability is looked up at call time, so a cached result may belong to a device already
    /// swapped out.
    /// </summary>
    public static IFiscalZBaseline? ZBaselineOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s ? s.Inner as IFiscalZBaseline : device as IFiscalZBaseline;

    /// <summary>
    /// Plain devices are cast directly, so these locators also work when no switchable wrapper is
    /// used.
    /// </summary>
    public static IFiscalBankEndOfDay? BankEodOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s ? s.Inner as IFiscalBankEndOfDay : device as IFiscalBankEndOfDay;

    public static IFiscalSplitReceiptPolicy? SplitPolicyOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s ? s.Inner as IFiscalSplitReceiptPolicy : device as IFiscalSplitReceiptPolicy;

    /// <summary>
    /// Null means the current device lacks the capability, not that the lookup failed.
    /// </summary>
    public static IFiscalPendingSales? PendingOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s ? s.Inner as IFiscalPendingSales : device as IFiscalPendingSales;

    /// <summary>Whether the active device can issue e-documents.</summary>
    public static bool IssuesEDocuments(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s
            ? s.Inner is IFiscalDeviceEDocumentIssuer
            : device is IFiscalDeviceEDocumentIssuer;

    /// <summary>Capability-aware adapter for cancellation callers.
    /// Returns null when the active vendor cannot cancel.</summary>
    public static IFiscalSaleRegistry? RegistryOf(IFiscalDevice device) =>
        device is SwitchableFiscalDevice s
            ? (s.SupportsSaleRegistry ? s : null)
            : device as IFiscalSaleRegistry;
}
