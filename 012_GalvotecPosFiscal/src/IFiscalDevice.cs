using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Bağlantı seviyesi işlemler ve yazarkasa oturumu açan giriş noktası.
/// Tek seferlik bir belge kesmek için <see cref="ProcessReceiptAsync"/>, art arda
/// birden fazla işlem için <see cref="OpenSessionAsync"/> kullanın.</summary>
public interface IFiscalDevice : IAsyncDisposable
{
    FiscalDeviceInfo Info { get; }
    FiscalConnectionState ConnectionState { get; }

    /// <summary>
    /// Connecting returns the device status, so a separate GetStatusAsync call right after is not
    /// needed.
    /// </summary>
    Task<FiscalStatus> ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task<FiscalStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Bir yazarkasa oturumu açar. <paramref name="waitTimeout"/> ne kadar
    /// bekleneceğini belirler (null = adaptör varsayılanı).</summary>
    Task<IFiscalSession> OpenSessionAsync(TimeSpan? waitTimeout = null, CancellationToken ct = default);

    /// <summary>Tek seferlik işlem: oturum aç → mali fiş kes → kapat.</summary>
    Task<FiscalResult> ProcessReceiptAsync(FiscalReceipt receipt, CancellationToken ct = default);

    /// <summary>
    /// These are the same reports as on IFiscalSession, but called on the device without holding a
    /// session.
    /// </summary>
    Task<FiscalResult> PrintXReportAsync(CancellationToken ct = default);
    Task<FiscalResult> PrintZReportAsync(CancellationToken ct = default);
    Task<FiscalResult> PrintInfoReceiptAsync(InfoReceipt receipt, CancellationToken ct = default);
}
