/*
 * Adapts an Ingenico GMP-3 device to the shared GMP adapter base. Every transport, pairing,
 * session, status and operation hook throws the exception built by SdkRequired, so any base-class
 * flow that reaches one of these hooks fails there.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Ingenico GMP-3 yazarkasası.
/// </summary>
public sealed class IngenicoFiscalAdapter : GmpVendorAdapterBase
{
    /// <summary>
    /// Fixes the vendor to FiscalVendor.Ingenico and passes the optional journal and time provider
    /// to the base unchanged, including null.
    /// </summary>
    public IngenicoFiscalAdapter(FiscalOptions options, FiscalJournal? journal = null, TimeProvider? time = null)
        : base(FiscalVendor.Ingenico, options, journal, time)
    {
    }

    public override string VendorName => "Ingenico";
    public override string RequiredSdk => "Ingenico GMP-3 entegrasyon kütüphanesi + uygulama hash onayı";

    protected override Task OpenTransportAsync(CancellationToken ct) => throw SdkRequired("taşıma bağlantısı");
    protected override Task CloseTransportAsync(CancellationToken ct) => throw SdkRequired("bağlantı kapatma");
    protected override Task PairAsync(CancellationToken ct) => throw SdkRequired("GMP-3 eşleşme");
    protected override Task OpenGmpSessionAsync(CancellationToken ct) => throw SdkRequired("GMP-3 oturum açma");
    protected override Task CloseGmpSessionAsync(CancellationToken ct) => throw SdkRequired("GMP-3 oturum kapatma");
    protected override Task<FiscalStatus> QueryStatusAsync(CancellationToken ct) => throw SdkRequired("durum sorgusu");
    /// <summary>
    /// The label is the operation's runtime type name, so each GmpOperation subtype produces its
    /// own message.
    /// </summary>
    protected override Task<FiscalResult> ExecuteOperationAsync(GmpOperation operation, CancellationToken ct) =>
        throw SdkRequired(operation.GetType().Name);
}
