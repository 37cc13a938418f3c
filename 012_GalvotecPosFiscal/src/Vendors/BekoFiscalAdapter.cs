/*
 * Connects one vendor to the shared GMP adapter base, but every transport, pairing, session,
 * status and operation hook throws the exception built by SdkRequired. Each exception is labeled
 * with the step that failed. Any base-class flow that reaches one of these hooks therefore fails
 * at that step, and only VendorName and RequiredSdk return values.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Beko ÖKC üretici adaptörü. Üretici kiti olmadan her işlem <see cref="GmpVendorAdapterBase"/>'in
/// SDK gerekli hatasını verir.
/// </summary>
public sealed class BekoFiscalAdapter : GmpVendorAdapterBase
{
    /// <summary>
    /// The vendor is fixed to Beko. The journal and time provider are optional and are passed
    /// straight through to the base.
    /// </summary>
    public BekoFiscalAdapter(FiscalOptions options, FiscalJournal? journal = null, TimeProvider? time = null)
        : base(FiscalVendor.Beko, options, journal, time) { }

    public override string VendorName => "Beko";
    public override string RequiredSdk => "Beko ÖKC GMP-3 entegrasyon kiti";

    protected override Task OpenTransportAsync(CancellationToken ct) => throw SdkRequired("taşıma bağlantısı");
    protected override Task CloseTransportAsync(CancellationToken ct) => throw SdkRequired("bağlantı kapatma");
    protected override Task PairAsync(CancellationToken ct) => throw SdkRequired("GMP-3 eşleşme");
    protected override Task OpenGmpSessionAsync(CancellationToken ct) => throw SdkRequired("GMP-3 oturum açma");
    protected override Task CloseGmpSessionAsync(CancellationToken ct) => throw SdkRequired("GMP-3 oturum kapatma");
    protected override Task<FiscalStatus> QueryStatusAsync(CancellationToken ct) => throw SdkRequired("durum sorgusu");
    /// <summary>
    /// Operations are labeled by their runtime type name rather than by a fixed text.
    /// </summary>
    protected override Task<FiscalResult> ExecuteOperationAsync(GmpOperation operation, CancellationToken ct) => throw SdkRequired(operation.GetType().Name);
}
