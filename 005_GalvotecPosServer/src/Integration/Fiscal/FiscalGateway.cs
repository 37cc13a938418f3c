/*
 * Connects POS orders, reports and status queries to the configured fiscal device. Most operations
 * first pass two gates: LinkClosedReason, when the license has closed the fiscal link, and
 * RequiredState, for simulator permission and license capability and module. They then reach
 * optional device abilities (sale registry, pending sales, partial return, abort, bank end-of-day)
 * through SwitchableFiscalDevice on every call, so a missing ability becomes a NotConfigured
 * outcome rather than an exception. Receipts are routed by FiscalDocumentRouter either to a normal
 * device print or to an e-document issued by the provider and then registered with an info
 * receipt. Device results are translated into outcome records, and receipt numbers share one
 * formatter built on the runtime's prefix.
 */
using System.Globalization;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors;
using Galvotec.Pos.Fiscal.Vendors.Pavo;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// The bridge between the POS domain's <see cref="IFiscalGateway"/> and the configured
/// fiscal device. Device errors are turned into a <see cref="FiscalReceiptOutcome"/> /
/// <see cref="FiscalReportOutcome"/> carrying an error code.
/// </summary>
public sealed class FiscalGateway : IFiscalGateway
{
    private readonly IFiscalDevice _device;
    private readonly FiscalOptions _options;
    /// <summary>
    /// Fixed at construction from the host environment and server options; SimulatorAllowed can
    /// still widen it at call time through the runtime.
    /// </summary>
    private readonly bool _allowSimulator;
    /// <summary>
    /// Optional; when null, Prefix falls back to FiscalServiceStrings and BankEodWithZEnabled
    /// always yields null.
    /// </summary>
    private readonly FiscalRuntime? _runtime;
    /// <summary>
    /// Optional; when null, SalableProductsAsync returns an empty set and IsReachableAsync skips
    /// relocation.
    /// </summary>
    private readonly IServiceScopeFactory? _scopes;
    private readonly PavoHostRelocator? _relocator;
    private readonly ServerLicense _license;
    private readonly IEInvoiceProvider _einvoice;
    private readonly FiscalDocumentRouter _router;
    private readonly ILogger<FiscalGateway> _logger;

    /// <summary>
    /// The router is built here from the same e-invoice provider the gateway later uses to issue
    /// documents, so routing and issuing agree on one provider.
    /// </summary>
    public FiscalGateway(IFiscalDevice device, FiscalOptions options,
        IOptions<FiscalServerOptions> serverOptions, IHostEnvironment environment,
        ServerLicense license, IEInvoiceProvider einvoice,
        FiscalRoutingOptions routing, ILogger<FiscalGateway> logger,
        FiscalRuntime? runtime = null, IServiceScopeFactory? scopes = null,
        PavoHostRelocator? relocator = null)
    {
        _runtime = runtime;
        _scopes = scopes;
        _relocator = relocator;
        _device = device;
        _options = options;
        _license = license;
        _einvoice = einvoice;
        _router = new FiscalDocumentRouter(einvoice, routing);
        _logger = logger;
        // The simulator is allowed in Development, in an environment named "Test", or in
        // production only when the server option says so.
        _allowSimulator = environment.IsDevelopment() ||
                          environment.IsEnvironment("Test") ||
                          serverOptions.Value.AllowSimulatorInProduction;
    }

    public string Vendor => _device.Info.Vendor.ToString();
    public string DeviceId => _device.Info.DeviceId;
    public bool IsSimulator => _device.Info.Vendor == FiscalVendor.Simulator;
    public bool SupportsSaleRegistry => SwitchableFiscalDevice.RegistryOf(_device) != null;
    /// <summary>
    /// Unlike the raw device flag used in PrintReceiptAsync, this reports false whenever the
    /// license has closed the fiscal link.
    /// </summary>
    public bool DeviceIssuesEDocuments => SwitchableFiscalDevice.IssuesEDocuments(_device) && !_license.FiscalLinkClosed;

    /// <summary>
    /// The device's own card payment timeout in whole seconds, derived from options.
    /// </summary>
    public int CancelExpectedMaxSeconds => _options.Timeouts.CardFlowMaxMs / 1000;

    /// <summary>
    /// No gate is checked here, so an abort is attempted even when the license or simulator rules
    /// would block other operations.
    /// </summary>
    public Task<FiscalAbortResult> AbortCurrentPaymentAsync(string saleKey, CancellationToken ct)
        => SwitchableFiscalDevice.AbortOf(_device) is { } a
            ? a.AbortCurrentPaymentAsync(saleKey, ct)
            // Never block a void on an abort that cannot happen: a vendor that cannot
            // abort cannot be mid-payment either, so there is nothing to wait for.
            : Task.FromResult(new FiscalAbortResult(false, FiscalServiceStrings.AbortNotSupported));

    /// <summary>Fetches the device's record of a sale.</summary>
    public async Task<FiscalSaleInfo> GetSaleAsync(string saleKey, CancellationToken ct)
    {
        // Unlike the cancel and return paths, this method throws instead of returning an error
        // result; the state gate is checked before the device's abilities.
        var reason = RequiredState();
        if (reason != null) throw new NotSupportedException(reason);
        // A device without a sale registry gets the "cannot cancel" message, because lookup and
        // cancel-by-reference come from the same facet.
        var registry = SwitchableFiscalDevice.RegistryOf(_device)
                       ?? throw new NotSupportedException(FiscalServiceStrings.DeviceCannotCancel);
        return await registry.GetSaleAsync(saleKey, ct);
    }

    /// <summary>
    /// Resumes a suspended sale on the device; the device decides how it is completed.
    /// </summary>
    public async Task<FiscalSaleInfo> ResumeSuspendedSaleAsync(Order order, CancellationToken ct)
    {
        // The closed-link check comes first; an order already bound to the device passes it and
        // still has to pass RequiredState.
        var reason = LinkClosedReason(order);
        if (reason != null) throw new NotSupportedException(reason);
        var stateReason = RequiredState();
        if (stateReason != null) throw new NotSupportedException(stateReason);

        var pending = SwitchableFiscalDevice.PendingOf(_device)
                      ?? throw new NotSupportedException(FiscalServiceStrings.DeviceHasNoSales);
        // The receipt is mapped as for printing, with the piece-sold product set, but no buyer is
        // attached here.
        var receipt = FiscalReceiptMapper.Map(
            order, _options.RequireCashierLogin, await SalableProductsAsync(order, ct));
        var result = await pending.ResumePendingSaleAsync(receipt, ct);
        _logger.LogWarning("Suspended sale resumed for order {OrderNo}: {SaleKey} → {State} ({Raw})",
            order.OrderNo, receipt.SaleKey, result.State, result.RawStatus);
        return result;
    }

    /// <summary>
    /// Whether the device can refund part of a completed sale.
    /// </summary>
    public bool SupportsPartialReturn => RequiredState() == null && SwitchableFiscalDevice.PartialReturnOf(_device) != null;

    public async Task<FiscalPartialReturnResult> PartialReturnAsync(FiscalPartialReturnRequest request, CancellationToken ct)
    {
        var reason = RequiredState();
        // Errors come back as a result with NotConfigured and a local timestamp; the device is not
        // contacted.
        if (reason != null) return new FiscalPartialReturnResult { ErrorCode = FiscalErrorCode.NotConfigured, ErrorMessage = reason, Timestamp = DateTimeOffset.Now };
        var returns = SwitchableFiscalDevice.PartialReturnOf(_device);
        if (returns == null)
            return new FiscalPartialReturnResult
            {
                ErrorCode = FiscalErrorCode.NotConfigured,
                ErrorMessage = FiscalServiceStrings.DeviceCannotPartialReturn,
                Timestamp = DateTimeOffset.Now
            };

        try
        {
            var result = await returns.PartialReturnAsync(request, ct);
            _logger.LogWarning("Partial return for sale {SaleKey} / {ReturnKey}: success={Ok} code={Code} amount={Amount} ({Error})",
                request.SaleKey, request.ReturnKey, result.Success, result.ErrorCode, result.Amount, result.ErrorMessage);
            return result;
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException)
        {
            // Only FiscalException, which keeps its device code, and NotSupportedException, which
            // becomes NotConfigured, are turned into results; any other exception reaches the
            // caller.
            return new FiscalPartialReturnResult
            {
                ErrorCode = ex is FiscalException f ? f.Code : FiscalErrorCode.NotConfigured,
                ErrorMessage = ex.Message,
                Timestamp = DateTimeOffset.Now
            };
        }
    }

    public async Task<FiscalCancelResult> CancelSaleAsync(FiscalCancelRequest request, CancellationToken ct)
    {
        var reason = RequiredState();
        // Same shape as PartialReturnAsync: gate failure, then a missing registry, both returned
        // as NotConfigured results.
        if (reason != null) return new FiscalCancelResult { ErrorCode = FiscalErrorCode.NotConfigured, ErrorMessage = reason, Timestamp = DateTimeOffset.Now };
        var registry = SwitchableFiscalDevice.RegistryOf(_device);
        if (registry == null)
            return new FiscalCancelResult
            {
                ErrorCode = FiscalErrorCode.NotConfigured,
                ErrorMessage = FiscalServiceStrings.DeviceCannotCancel,
                Timestamp = DateTimeOffset.Now
            };

        try
        {
            var result = await registry.CancelSaleAsync(request, ct);
            // Logged at warning level along with whether the device says a separate return is
            // still required.
            _logger.LogWarning("Cancel-by-reference for sale {SaleKey}: success={Ok} returnRequired={Return} code={Code} ({Error})",
                request.SaleKey, result.Success, result.ReturnRequired, result.ErrorCode, result.ErrorMessage);
            return result;
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException)
        {
            return new FiscalCancelResult
            {
                ErrorCode = ex is FiscalException f ? f.Code : FiscalErrorCode.NotConfigured,
                ErrorMessage = ex.Message,
                Timestamp = DateTimeOffset.Now
            };
        }
    }

    /// <summary>
    /// Evaluated on each call, so a runtime choice can allow the simulator without rebuilding the
    /// gateway.
    /// </summary>
    private bool SimulatorAllowed => _allowSimulator || (_runtime?.SimulatorAllowedByChoice ?? false);

    /// <summary>
    /// Without a runtime, simulator receipts get the fixed prefix and real devices get none.
    /// </summary>
    private string Prefix => _runtime?.ReceiptPrefix(IsSimulator) ?? (IsSimulator ? FiscalServiceStrings.Prefix : string.Empty);

    /// <summary>
    /// Returns the first blocking reason as a user-facing message, or null when the device may be
    /// used; callers treat any non-null value as "not configured".
    /// </summary>
    private string? RequiredState()
    {
        // Checked before the license, so a disallowed simulator is blocked even under a full
        // license.
        if (IsSimulator && !SimulatorAllowed)
            return FiscalServiceStrings.SimulatorNotAllowed;
        var status = _license.Current;
        if (!status.Capabilities.CanUseFiscalDevice)
            return status.Message;
        // The module counts as authorized if it is licensed outright, or if the license allows
        // manager-PIN close-out and still lists the fiscal module.
        var managerCloseAuthorized = _license.Has(LicenseModule.FiscalDevice) ||
            (status.Capabilities.CanCloseOutWithManagerPin && status.License?.Modules.Contains(LicenseModule.FiscalDevice) == true);
        // The simulator is exempt from the module requirement; only real devices need the module.
        if (!IsSimulator && !managerCloseAuthorized)
            return $"{ModuleCatalog.DisplayName(LicenseModule.FiscalDevice)}{FiscalServiceStrings.NotInLicense}";
        return null;
    }

    /// <summary>
    /// Whether the closed fiscal link blocks the operation. An order already bound to the
    /// fiscal device is let through.
    /// </summary>
    private string? LinkClosedReason(Order? order = null)
    {
        // Callers with no order (reports, status, bank end-of-day, reachability) are therefore
        // blocked whenever the link is closed.
        if (!_license.FiscalLinkClosed) return null;
        if (order?.IsBoundToFiscalDevice == true) return null;
        return FiscalServiceStrings.LinkClosedAction;
    }

    public async Task<FiscalReceiptOutcome> PrintReceiptAsync(Order order, CancellationToken ct)
    {
        var reason = LinkClosedReason(order);
        if (reason != null)
            return new FiscalReceiptOutcome(FiscalOutcomeKind.NotConfigured, null, null, reason, FiscalErrorCode.NotConfigured);
        reason = RequiredState();
        if (reason != null)
            return new FiscalReceiptOutcome(FiscalOutcomeKind.NotConfigured, null, null, reason, FiscalErrorCode.NotConfigured);

        // A buyer is attached only when a tax id is present; name, office, address and email are
        // copied as they stand, nulls included.
        var customer = order.BuyerTaxId == null
            ? null
            : new FiscalCustomer
            {
                TaxId = order.BuyerTaxId,
                Name = order.BuyerName,
                TaxOffice = order.BuyerTaxOffice,
                Address = order.BuyerAddress,
                Email = order.BuyerEmail
            };

        var requireCashierLogin = _options.RequireCashierLogin;
        // The mapped receipt is copied with the customer set, so the mapper's own output is not
        // changed.
        var receipt = FiscalReceiptMapper.Map(order, requireCashierLogin, await SalableProductsAsync(order, ct)) with { Customer = customer };
        // The raw device capability is used here, without the license's closed-link flag that
        // DeviceIssuesEDocuments applies.
        var issuesEDocuments = SwitchableFiscalDevice.IssuesEDocuments(_device);
        // Routing is decided on the amount being paid now: an order of 100 with a pending part
        // payment of 40 is routed on 40.
        var decision = await _router.DecideAsync(customer, order.PendingPartPayment?.Amount ?? order.TotalAmount, ct,
            deviceIssuesDocument: issuesEDocuments);
        // A routing error stops before the device or provider is touched and is reported as a
        // validation failure.
        if (decision.IsError)
            return new FiscalReceiptOutcome(FiscalOutcomeKind.Failed, null, null, decision.Error!, FiscalErrorCode.ValidationError);

        var warnings = decision.Warnings.ToList();
        // The "buyer info lost" warning is added only when the router gave no warnings of its own,
        // the device cannot issue e-documents, the order is not an e-receipt, and the sale goes
        // out as a plain OKC receipt.
        if (!issuesEDocuments && order.DocumentType != FiscalDocumentType.EReceipt &&
            decision.Kind == FiscalDocumentKind.OkcReceipt && warnings.Count == 0)
            warnings.Add(FiscalServiceStrings.BuyerInfoLost);

        // Only a non-OKC decision with a buyer goes to the provider; a non-OKC decision without a
        // buyer falls through to the device print.
        if (decision.Kind != FiscalDocumentKind.OkcReceipt && customer != null)
            return await IssueAndRegisterAsync(order, receipt, customer, decision, warnings, ct);

        FiscalResult result;
        try
        {
            // Only NotSupportedException is converted here; a FiscalException from the device
            // propagates to the caller.
            result = await _device.ProcessReceiptAsync(receipt, ct);
        }
        catch (NotSupportedException ex)
        {
            return new FiscalReceiptOutcome(FiscalOutcomeKind.NotConfigured, null, null, ex.Message, FiscalErrorCode.NotConfigured);
        }
        // Router warnings come first, followed by any warnings from the device.
        return Map(order, result) with { Warnings = [.. warnings, .. result.Warnings] };
    }

    private FiscalReceiptOutcome Map(Order order, FiscalResult r)
    {
        // The single-card stamp is kept only for an approved authorization; a declined one leaves
        // it null.
        var card = r.Card is { Approved: true } auth ? new CardStamp(auth.AuthCode, auth.MaskedPan, auth.BankName) : null;
        var cards = MapCardPayments(order, r);

        // Success needs both the success flag and either a receipt number or a non-blank document
        // number; a result flagged successful without either goes on to the classification below.
        if (r.Success && (r.ReceiptNo != null || !string.IsNullOrWhiteSpace(r.DocumentNo)))
        {
            // A device document number wins and is trimmed; otherwise the number is built, e.g. Z
            // 12 and receipt 7 become prefix + Z word + "0012" + separator + receipt prefix +
            // "0007".
            var docNo = string.IsNullOrWhiteSpace(r.DocumentNo)
                ? FormatReceiptNo(r.ZNo, r.ReceiptNo!.Value)
                : r.DocumentNo.Trim();
            var stamp = new FiscalStamp(docNo, r.ZNo, r.EkuNo, card, cards, r.SaleKey, r.DeviceSaleNumber);
            _logger.LogInformation("Fiscal receipt printed for order {OrderNo}: {ReceiptNo} ({Amount})",
                order.OrderNo, stamp.ReceiptNo, order.TotalAmount);
            return new FiscalReceiptOutcome(FiscalOutcomeKind.Success, stamp, card, null) { Cards = cards, SaleKey = r.SaleKey };
        }

        // Arms are tried in order. An approved card on any error other than an already-open
        // receipt means money was taken without a receipt, so it becomes RecoveryRequired, as does
        // a timeout while a card payment is still unauthorized.
        var kind = r.ErrorCode switch
        {
            FiscalErrorCode.RecoveryRequired => FiscalOutcomeKind.RecoveryRequired,
            FiscalErrorCode.ReceiptAlreadyOpen when card == null => FiscalOutcomeKind.OpenReceiptOnDevice,
            _ when card != null => FiscalOutcomeKind.RecoveryRequired,
            FiscalErrorCode.Timeout when order.ReceiptPayments().Any(p => p.Type == PaymentType.CreditCard && !p.IsCardAuthorized) => FiscalOutcomeKind.RecoveryRequired,
            FiscalErrorCode.PaymentFailed => FiscalOutcomeKind.CardDeclined,
            FiscalErrorCode.CardDeclined => FiscalOutcomeKind.CardDeclined,
            FiscalErrorCode.DeviceBusy => FiscalOutcomeKind.Busy,
            FiscalErrorCode.NotConfigured => FiscalOutcomeKind.NotConfigured,
            _ => FiscalOutcomeKind.Failed
        };

        // When the device gives no message, the error code's name is used instead.
        var msg = r.ErrorMessage ?? r.ErrorCode.ToString();
        _logger.LogWarning("Fiscal receipt failed for order {OrderNo}: {Kind} ({Code} {Message})",
            order.OrderNo, kind, r.ErrorCode, msg);
        // The card stamps and the sale key stay on the failed outcome so recovery can refer to the
        // taken payment.
        return new FiscalReceiptOutcome(kind, null, card, msg, r.ErrorCode) { Cards = cards, SaleKey = r.SaleKey };
    }

    /// <summary>
    /// The approved card authorizations of this sale, each matched back to its payment by
    /// its position among the receipt's ordered payments.
    /// </summary>
    internal static IReadOnlyList<CardStamp> MapCardPayments(Order order, FiscalResult r)
    {
        // The early return avoids ordering payments when the device reported no card payments.
        if (r.CardPayments.Count == 0) return [];
        // The same ordering the receipt mapper uses is applied here, so the device's payment index
        // points at the same payment.
        var ordered = FiscalReceiptMapper.OrderedPayments(order.ReceiptPayments());
        return r.CardPayments
            .Where(cp => cp.Authorization.Approved)
            .Select(cp =>
            {
                // An index that is out of range or points at a non-card payment still gives a
                // stamp, only without a payment id; with two payments, index 2 has none.
                var payment = cp.PaymentIndex >= 0 && cp.PaymentIndex < ordered.Count && ordered[cp.PaymentIndex].Type == PaymentType.CreditCard
                    ? ordered[cp.PaymentIndex]
                    : null;
                return new CardStamp(cp.Authorization.AuthCode, cp.Authorization.MaskedPan, cp.Authorization.BankName, payment?.Id);
            })
            .ToList();
    }

    public bool IsValidTaxId(string taxId) => TaxIdValidator.IsValid(taxId);

    /// <summary>
    /// Issues the e-document through the provider, then registers it on the device with an
    /// info receipt.
    /// </summary>
    private async Task<FiscalReceiptOutcome> IssueAndRegisterAsync(
        Order order, FiscalReceipt receipt, FiscalCustomer customer,
        FiscalRoutingDecision decision, List<string> warnings, CancellationToken ct)
    {
        // The reference id falls back to the order id in "N" format: 32 hex digits with no
        // hyphens.
        var issued = await _einvoice.IssueAsync(new EInvoiceRequest
        {
            ReferenceId = receipt.ReferenceId ?? order.Id.ToString("N"),
            Kind = decision.Kind,
            Customer = customer,
            Lines = receipt.Lines,
            ReceiptDiscount = receipt.ReceiptDiscount,
            IssueDate = DateTimeOffset.Now,
            Currency = order.Currency,
            Payments = receipt.Payments
        }, ct);
        // If the provider fails, the device is never asked to print, and the router's warnings are
        // not carried on this outcome.
        if (!issued.Success)
            return new FiscalReceiptOutcome(FiscalOutcomeKind.Failed, null, null,
                $"{FiscalMessages.Get(MessageKey.DocumentNotIssued)}{issued.Message}", FiscalErrorCode.Unknown);

        // The info receipt amount is the pending part payment, else the sum of the receipt
        // payments when the order has fiscal shares, else the order total.
        var r = await _device.PrintInfoReceiptAsync(new InfoReceipt
        {
            Kind = decision.InfoReceiptKind ?? InfoReceiptKind.Other,
            DocumentNo = issued.DocumentNo ?? issued.DocumentId,
            DocumentDate = DateTimeOffset.Now,
            Customer = customer,
            Amount = order.PendingPartPayment?.Amount
                     ?? (order.HasFiscalShares ? order.ReceiptPayments().Sum(p => p.Amount) : order.TotalAmount),
            Payments = receipt.Payments
        }, ct);
        // Reached after the e-document was already issued; the message names its number so the
        // unregistered document can be traced.
        if (!r.Success)
            return new FiscalReceiptOutcome(FiscalOutcomeKind.Failed, null, null,
                $"{FiscalMessages.Get(MessageKey.DocumentNotIssued)}{issued.DocumentNo}{FiscalMessages.Get(MessageKey.EInvoiceNotRegistered)}{r.ErrorMessage}",
                r.ErrorCode)
            { Warnings = warnings };

        // The provider's number is preferred; if there is none, the device number is formatted,
        // using 0 when the device returned no receipt number.
        var docNo = issued.DocumentNo ?? issued.DocumentId ?? FormatReceiptNo(r.ZNo, r.ReceiptNo ?? 0);
        // No card data is stamped on this path.
        var stamp = new FiscalStamp(docNo, r.ZNo, r.EkuNo, null);
        return new FiscalReceiptOutcome(FiscalOutcomeKind.Success, stamp, null, null) { Warnings = warnings };
    }

    /// <summary>
    /// Closes a receipt the device left open, using the order's footer.
    /// </summary>
    public async Task<FiscalReceiptOutcome> RetryCloseOpenReceiptAsync(Order order, CancellationToken ct)
    {
        // Only RequiredState gates a retry; the closed-link check is not applied here.
        var reason = RequiredState();
        if (reason != null)
            return new FiscalReceiptOutcome(FiscalOutcomeKind.NotConfigured, null, null, reason, FiscalErrorCode.NotConfigured);

        try
        {
            // The session is disposed asynchronously when the try block exits, including when an
            // exception is thrown.
            await using var session = await _device.OpenSessionAsync(null, ct);
            var result = await session.CloseReceiptAsync(FiscalReceiptMapper.Footer(order), ct);
            // Goes through Map, so a close that still fails is classified the same way as a first
            // print attempt.
            return Map(order, result);
        }
        catch (FiscalException ex)
        {
            // Only DeviceBusy is kept apart as Busy; every other device code becomes Failed with
            // that code attached.
            return new FiscalReceiptOutcome(
                ex.Code == FiscalErrorCode.DeviceBusy ? FiscalOutcomeKind.Busy : FiscalOutcomeKind.Failed,
                null, null, ex.Message, ex.Code);
        }
        catch (NotSupportedException ex)
        {
            return new FiscalReceiptOutcome(FiscalOutcomeKind.NotConfigured, null, null, ex.Message, FiscalErrorCode.NotConfigured);
        }
    }

    public async Task<(bool Success, string? Message)> VoidOpenReceiptAsync(string reason, CancellationToken ct)
    {
        var block = RequiredState();
        if (block != null) return (false, block);
        try
        {
            await using var session = await _device.OpenSessionAsync(null, ct);
            var result = await session.VoidReceiptAsync(reason, ct);
            // A failed void may return a null message if the device gave none.
            return (result.Success, result.ErrorMessage);
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The operator's answer on how an open device receipt is to close: completed or voided.
    /// Devices that keep pending sales have those resolved instead.
    /// </summary>
    public async Task<OpenReceiptResult> ResolveOpenReceiptAsync(bool complete, string? note, CancellationToken ct)
    {
        var reason = RequiredState();
        if (reason != null)
            return new OpenReceiptResult(false, false, null, reason);

        // A device that keeps pending sales is resolved through them, and no receipt session is
        // opened.
        var pending = SwitchableFiscalDevice.PendingOf(_device);
        if (pending != null)
            return await ResolvePendingSalesAsync(pending, complete, note, ct);

        try
        {
            await using var session = await _device.OpenSessionAsync(null, ct);
            // A null note adds nothing to the fixed text, since string concatenation treats null
            // as empty.
            var result = complete
                ? await session.CloseReceiptAsync(new[] { "Önceki fiş manuel kapatıldı: " + note }, ct)
                : await session.VoidReceiptAsync("Önceki fiş iptal edildi: " + note, ct);
            // "No open receipt" is returned in the same shape as the empty pending-sales case, not
            // as an error.
            if (result.ErrorCode == FiscalErrorCode.NoOpenReceipt)
                return new OpenReceiptResult(false, true, null, null);
            if (!result.Success)
                return new OpenReceiptResult(true, false, null, result.ErrorMessage ?? result.ErrorCode.ToString());

            // A document number is formatted only when the device returned a receipt number.
            var docNo = result.ReceiptNo is { } r ? FormatReceiptNo(result.ZNo, r) : null;
            _logger.LogWarning("Open device receipt manually {Action}: {ReceiptNo} ({Note})",
                complete ? FiscalMessages.Get(MessageKey.DocumentCompleted) : FiscalMessages.Get(MessageKey.ReceiptWord), docNo, note);
            return new OpenReceiptResult(true, true, docNo, null);
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException)
        {
            return new OpenReceiptResult(true, false, null, ex.Message);
        }
    }

    /// <summary>
    /// Resolves the sales the device still holds as pending. Sales without a payment are
    /// abandoned; a sale whose payment was already taken is reported and left on the device.
    /// </summary>
    private async Task<OpenReceiptResult> ResolvePendingSalesAsync(
        IFiscalPendingSales pending, bool complete, string? note, CancellationToken ct)
    {
        try
        {
            // Unlike the session path, cancellation is also caught here and returned as a failed
            // result.
            var sales = await pending.ListPendingSalesAsync(ct);
            if (sales.Count == 0)
                return new OpenReceiptResult(false, true, null, null);

            var closedOut = new List<string>();
            // Unpaid sales are abandoned one at a time in list order; an exception partway leaves
            // the earlier ones abandoned and reaches the catch.
            foreach (var sale in sales.Where(s => !s.PaymentTaken))
            {
                await pending.AbandonPendingSaleAsync(sale.SaleNumber, sale.OrderNo,
                    "Eski satis kapatildi" + note + ".", ct);
                closedOut.Add(PavoProtocol.Describe(sale));
                _logger.LogWarning("Pending device sale manually cleared: {Sale} ({Note})", PavoProtocol.Describe(sale), note);
            }

            // Paid sales stay on the device; the message describes only the first of them, plus
            // how many unpaid sales were closed.
            var kept = sales.Where(s => s.PaymentTaken).ToList();
            if (kept.Count > 0)
                return new OpenReceiptResult(true, false, null,
                    PavoProtocol.PendingPaidText(kept[0]) + (closedOut.Count > 0 ? $" ({closedOut.Count} eski satir kapatildi.)" : ""),
                    null);

            // Success here also carries an extra informational message listing every abandoned
            // sale.
            return new OpenReceiptResult(true, true, null, null,
                $"Cihaz uzerindeki eski provizyon asamasindaki satislar kapatildi: {string.Join("; ", closedOut)}. " +
                "Artik yeniden cekim gerekirse Kapatma ekranindan normal 'Odemeyi Cek' adimi kullanilir.");
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException or OperationCanceledException)
        {
            return new OpenReceiptResult(true, false, null, ex.Message, null);
        }
    }

    public Task<FiscalReportOutcome> PrintXReportAsync(CancellationToken ct) => PrintReport(isZ: false, ct);

    public Task<FiscalReportOutcome> PrintZReportAsync(CancellationToken ct) => PrintReport(isZ: true, ct);

    public Task<FiscalReportOutcome> PrintZReportAsync(FiscalZBaseline? lastKnownZ, CancellationToken ct)
    {
        // A device without the baseline facet simply ignores it.
        SwitchableFiscalDevice.ZBaselineOf(_device)?.SetLastKnownZ(lastKnownZ);
        // The baseline is set on the facet before printing and stays there for later Z reports.
        return PrintZReportAsync(ct);
    }

    private async Task<FiscalReportOutcome> PrintReport(bool isZ, CancellationToken ct)
    {
        // Called with no order, so a closed link blocks every report.
        var reason = LinkClosedReason();
        if (reason != null)
            return new FiscalReportOutcome(false, null, null, null, null, reason, FiscalOutcomeKind.NotConfigured);
        reason = RequiredState();
        if (reason != null)
            return new FiscalReportOutcome(false, null, null, null, null, reason, FiscalOutcomeKind.NotConfigured);

        FiscalResult r;
        try
        {
            // Only NotSupportedException is caught here; FiscalException from the device
            // propagates.
            r = isZ
                ? await _device.PrintZReportAsync(ct)
                : await _device.PrintXReportAsync(ct);
        }
        catch (NotSupportedException ex)
        {
            return new FiscalReportOutcome(false, null, null, null, null, ex.Message, FiscalOutcomeKind.NotConfigured);
        }

        if (!r.Success)
        {
            // Failures split only into Busy and Failed; the message falls back to the code's name.
            var kind = r.ErrorCode == FiscalErrorCode.DeviceBusy ? FiscalOutcomeKind.Busy : FiscalOutcomeKind.Failed;
            return new FiscalReportOutcome(false, null, null, null, null, r.ErrorMessage ?? r.ErrorCode.ToString(), kind);
        }

        // The Z number is taken from the result, or from the attached report if the result has
        // none.
        var zNoValue = r.ZNo ?? r.Report?.ZNo;
        // Only Z reports get a formatted number, e.g. 37 becomes prefix + "-Z0037"; X reports
        // return null here while still passing the raw number on.
        var zNo = isZ && zNoValue != null ? Prefix + "-Z" + zNoValue.Value.ToString("D4", CultureInfo.InvariantCulture) : null;
        _logger.LogInformation("Fiscal {Kind} printed (Z no {ZNo})",
            isZ ? FiscalMessages.Get(MessageKey.ZReportWord) : FiscalMessages.Get(MessageKey.XReportWord), zNoValue);

        // Warnings do not turn the report into a failure; they are logged and passed through.
        if (r.Warnings.Count > 0)
            _logger.LogWarning("Fiscal {Kind} completed with warnings: {Warnings}",
                isZ ? FiscalMessages.Get(MessageKey.ZReportWord) : FiscalMessages.Get(MessageKey.XReportWord), string.Join(FiscalMessages.Get(MessageKey.WarningSeparator), r.Warnings));

        return new FiscalReportOutcome(true, zNo, zNoValue, r.EkuNo, r.Report)
        {
            Warnings = r.Warnings
        };
    }

    /// <summary>
    /// Reports only whether the facet exists; no license or link gate is applied.
    /// </summary>
    public bool SupportsBankEndOfDay => SwitchableFiscalDevice.BankEodOf(_device) != null;

    /// <summary>
    /// Runs the device's bank end-of-day. Returns (ok, message).
    /// </summary>
    public async Task<(bool Success, string? Message)> BankEndOfDayAsync(CancellationToken ct)
    {
        // Only the closed link is checked, not RequiredState, and device exceptions are not
        // caught.
        var reason = LinkClosedReason();
        if (reason != null)
            return (false, reason);

        var bank = SwitchableFiscalDevice.BankEodOf(_device);
        if (bank == null)
            return (false, FiscalServiceStrings.DeviceNoBankEod);

        var r = await bank.BankEndOfDayAsync(ct);
        _logger.LogInformation("Bank end-of-day: {Result}",
            r.Success ? FiscalMessages.Get(MessageKey.Completed) : r.ErrorMessage);
        // The message is null on success and otherwise falls back to the error code's name.
        return (r.Success, r.Success ? null : r.ErrorMessage ?? r.ErrorCode.ToString());
    }

    public async Task<FiscalStatusDto> GetStatusAsync(CancellationToken ct)
    {
        // With the link closed the device is not queried; every flag is false and the numbers are
        // null.
        var reason = LinkClosedReason();
        if (reason != null)
            return new FiscalStatusDto(Vendor, DeviceId, IsSimulator, false,
                FiscalHealthStatus.Unavailable, reason,
                FiscalConnectionState.Disconnected.ToString(),
                false, false, false, false, false, false,
                null, null, null, DateTimeOffset.Now, null);

        FiscalHealthReport health;
        // A gate failure does not skip the device probe; it only overrides the reported health and
        // description afterwards.
        var statusError = RequiredState();
        FiscalStatus status;
        try
        {
            // The probe gets at most 10 seconds, and the caller's token can end it sooner.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(TimeSpan.FromSeconds(10));
            // The pairing suppression scope is held for both the health check and the status
            // query.
            using var check = global::Galvotec.Pos.Fiscal.FiscalPairing.Suppress();

            health = await FiscalHealthCheck.CheckAsync(_device, includeZReport: true, ct: budget.Token);
            status = await _device.GetStatusAsync(budget.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or NotSupportedException or FiscalException)
        {
            // Any cancellation, whether from the 10-second budget or the caller, is shown as
            // "device did not respond".
            var desc = ex is OperationCanceledException ? FiscalMessages.Get(MessageKey.DeviceDidNotRespond) : ex.Message;
            health = new FiscalHealthReport(FiscalHealth.Unhealthy, desc, new Dictionary<string, object>());
            // Only the connection state and timestamp are filled in, so every other status flag
            // keeps its default.
            status = new FiscalStatus { ConnectionState = _device.ConnectionState, Timestamp = DateTimeOffset.Now };
        }

        // Health is cast to the DTO enum by its underlying value.
        var statusStatus = statusError != null ? FiscalHealthStatus.Unavailable : (FiscalHealthStatus)health.Status;
        return new FiscalStatusDto(
            Vendor, DeviceId, IsSimulator, statusError == null,
            statusStatus,
            statusError ?? health.Description,
            status.ConnectionState.ToString(),
            status.Busy, status.PaperOut, status.PaperLow, status.CoverOpen,
            status.ReceiptOpen, status.ZReportRequired, status.CurrentZNo, status.LastReceiptNo,
            status.EkuNo, DateTimeOffset.Now,
            BankEodWithZEnabled());
    }

    public string? UnreachableHint => _relocator?.Hint;

    public async Task<bool> IsReachableAsync(TimeSpan budget, CancellationToken ct)
    {
        // A blocked gateway answers reachable; each operation reports the block itself.
        if (RequiredState() != null || LinkClosedReason() != null)
            return true;
        if (await ReachesAsync(budget, ct))
            return true;

        // The device may have moved to a new address: try to relocate it once and probe again.
        if (_relocator is not null && _scopes is not null)
        {
            // A fresh scope gives the relocator its own database context for this single attempt.
            using var scope = _scopes.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // At most one relocation and one more probe per call.
            if (await _relocator.TryRelocateAsync(context, ct))
                return await ReachesAsync(budget, ct);
        }
        return false;
    }

    private async Task<bool> ReachesAsync(TimeSpan budget, CancellationToken ct)
    {
        try
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probe.CancelAfter(budget);
            using var check = global::Galvotec.Pos.Fiscal.FiscalPairing.Suppress();
            // A connected device is asked for status; otherwise a connect is attempted, within the
            // same budget.
            var current = _device.ConnectionState == FiscalConnectionState.Connected
                ? await _device.GetStatusAsync(probe.Token)
                : await _device.ConnectAsync(probe.Token);
            if (!current.IsConnected)
                _logger.LogWarning("Fiscal device unreachable: {State} {Description}",
                    current.ConnectionState, current.LastErrorMessage ?? current.LastError.ToString());
            return current.IsConnected;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the budget's expiry lands here; if the caller cancelled, the filter fails and
            // the exception propagates.
            _logger.LogWarning("Fiscal device did not respond within {Seconds}s", budget.TotalSeconds);
            return false;
        }
        catch (FiscalException ex)
        {
            _logger.LogWarning("Fiscal device unreachable: {Code} {Description}", ex.Code, ex.Message);
            return false;
        }
        catch (NotSupportedException)
        {
            return true; // the NotConfigured path reports itself per operation
        }
    }

    /// <summary>
    /// A device without a split-policy facet defaults to printing each part as a separate receipt.
    /// </summary>
    public bool SplitPartsAsSeparateReceipts =>
        SwitchableFiscalDevice.SplitPolicyOf(_device)?.SplitPartsAsSeparateSales ?? true;

    private bool? BankEodWithZEnabled()
    {
        // Null means "not applicable": it is returned for any vendor other than Pavo, or when
        // there is no runtime record to read.
        if (Vendor != FiscalServiceStrings.PavoVendor || _runtime == null)
            return null;
        return PavoFiscalAdapter.BankEodWithZEnabled(_runtime.CurrentRecord().Extra);
    }

    /// <summary>
    /// Ids of the order's active products that are sold by the piece. Empty when no
    /// scope factory is available.
    /// </summary>
    private async Task<IReadOnlySet<Guid>> SalableProductsAsync(Order order, CancellationToken ct)
    {
        if (_scopes == null)
            return new HashSet<Guid>();
        // Product ids are deduplicated so each product is queried once.
        var ids = order.ActiveLines.Select(l => l.ProductId).Distinct().ToList();
        // Returns without opening a scope or querying when the order has no active lines.
        if (ids.Count == 0)
            return new HashSet<Guid>();
        using var scope = _scopes.CreateScope();
        // Only products sold by the piece are kept; ids with no matching product are simply absent
        // from the set.
        var found = await scope.ServiceProvider.GetRequiredService<PosDbContext>().Products
            .Where(p => ids.Contains(p.Id) && p.SaleUnit == ProductSaleUnit.Piece)
            .Select(p => p.Id)
            .ToListAsync(ct);
        return found.ToHashSet();
    }

    private string FormatReceiptNo(int? zNo, int receiptNo)
    {
        // Without a Z number the Z part is left out, giving prefix + receipt prefix + padded
        // receipt number.
        var zPart = zNo is { } z
            ? FiscalMessages.Get(MessageKey.ZReportWord) + z.ToString("D4") + FiscalServiceStrings.ZNoSeparator
            : string.Empty;
        // "D4" pads to at least four digits, so 7 becomes "0007" while 12345 is printed in full.
        return Prefix + zPart + FiscalServiceStrings.ReceiptNoPrefix + receiptNo.ToString("D4");
    }
}
