/*
 * Registers the Profilo vendor with the shared GMP base. Every transport, pairing, session, status
 * and operation hook throws the exception built by SdkRequired, so any attempt to connect or run
 * an operation fails.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Profilo ÖKC için GMP-3 adaptör iskeleti.
/// </summary>
public sealed class ProfiloFiscalAdapter : GmpVendorAdapterBase
{
    /// <summary>
    /// The journal and time parameters are optional; when they are omitted, null is passed through
    /// to the base constructor.
    /// </summary>
    public ProfiloFiscalAdapter(FiscalOptions options, FiscalJournal? journal = null, TimeProvider? time = null)
        : base(FiscalVendor.Profilo, options, journal, time)
    {
    }

    public override string VendorName => "Profilo";

    public override string RequiredSdk => "Profilo ÖKC GMP-3 entegrasyon kiti";

    protected override Task OpenTransportAsync(CancellationToken ct) => throw SdkRequired("taşıma bağlantısı");

    protected override Task CloseTransportAsync(CancellationToken ct) => throw SdkRequired("bağlantı kapatma");

    protected override Task PairAsync(CancellationToken ct) => throw SdkRequired("GMP-3 eşleşme");

    protected override Task OpenGmpSessionAsync(CancellationToken ct) => throw SdkRequired("GMP-3 oturum açma");

    protected override Task CloseGmpSessionAsync(CancellationToken ct) => throw SdkRequired("GMP-3 oturum kapatma");

    protected override Task<FiscalStatus> QueryStatusAsync(CancellationToken ct) => throw SdkRequired("durum sorgusu");

    /// <summary>
    /// The operation's runtime type name is used as the label, so the failure names which operation
    /// was attempted.
    /// </summary>
    protected override Task<FiscalResult> ExecuteOperationAsync(GmpOperation operation, CancellationToken ct)
        => throw SdkRequired(operation.GetType().Name);
}
