using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// YN 353 GMP protokolü ÖKC sürücüleri için <b>ortak altyapı</b>. Somut bir üretici bunu genişletip
/// yalnızca <i>taşıma ve sarma katmanını</i> uygular:
/// <list type="bullet">
/// <item><c>OpenTransportAsync / CloseTransportAsync</c> — TCP/seri/bulut taşıma</item>
/// <item><c>PairAsync</c> — ÖKC ile eşleme (istenirse ilk bağlantıda kalıcı yapılır)</item>
/// <item><c>OpenGmpSessionAsync / CloseGmpSessionAsync</c> — oturum (TS 577)</item>
/// <item><c>QueryStatusAsync</c> — durum alanlarını dolduran salt-okunur sorgu</item>
/// <item><c>ExecuteOperationAsync</c> — işlemi GMP ile gönderip <see cref="FiscalResult"/>'a sar</item>
/// </list>
/// Bağlantı yaşam döngüsü ve oturum durum makinesi (<see cref="GmpSessionStateMachine"/>) bu sınıfta.
/// <para>
/// <b>SDK sorumluluğu:</b> İmza biçimi, sözleşme ve test cihazı gerektiren işlevler tahmin üzerine
/// yazılmaz — taşıma/oturum/eşleme/sorgu/sarma katmanı üreticiye özgüdür ve SDK ile birlikte gelir.
/// GMP standart işlem serileri ünite altındadır. Somut sürücüler yalnızca bunu devralarak
/// sözleşmeleri üretici kaynakları/dokümanlarından doldurur.
/// </para>
/// </summary>
public abstract class GmpVendorAdapterBase : FiscalDeviceBase
{
    /// <summary>Sürücünün temsil ettiği marka (ör. "Togg").</summary>
    public abstract string VendorName { get; }

    /// <summary>Pilot için gerekli üretici SDK adı ve sürümü (ör. "TOGG YN353 SDK v1.2").</summary>
    public abstract string RequiredSdk { get; }

    /// <summary>GMP bağlantı durum makinesi.</summary>
    public GmpSessionStateMachine Link { get; } = new();

    protected GmpVendorAdapterBase(FiscalVendor vendor, FiscalOptions options,
                                   FiscalJournal? journal = null, TimeProvider? time = null)
        : base(new FiscalDeviceInfo(vendor, options.DeviceId), options, journal, time) =>
        Connection = options.Connection;

    /// <summary>Bağlantı seçenekleri.</summary>
    protected FiscalConnectionOptions Connection { get; }

    /// <summary>
    /// Kalıcı eşleme anahtarı cihazda zaten kayıtlı mı? Sürücü bunu saklıyorsa
    /// <b>sıcak yeniden bağlantıda ekrana kod yansıtmasın diye</b> geçersiz kılın. Varsayılan
    /// <c>false</c> — sistemin her seferinde eşleme ekranı göstermesi gereken üreticilerde doğru
    /// davranış budur; kalıcı anahtar saklayan üreticiler (ör. Vega) override etmelidir.
    /// </summary>
    protected virtual Task<bool> HasPairingAsync(CancellationToken ct) => Task.FromResult(false);

    /// <summary>Bu sürümde SDK'sız uygulanamaz denetimleri bildirmek için standart özel durum.</summary>
    protected NotSupportedException SdkRequired(string operation)
        => new($"{VendorName} ÖKC entegrasyonu için üretici SDK gerekir: {RequiredSdk} ({operation}). " +
               $"Sözleşme, SDK ve test cihazı gereksinimleri: docs/02-OKC-ve-Yazdirma.md");

    // ───────────── Temel yaşam döngüsü ─────────────

    protected sealed override async Task ConnectCoreAsync(CancellationToken ct)
    {
        // A link left in any live state (a previous session, Pairing or Busy) is reset to
        // Disconnected first, so the transitions below always start from a known state.
        if (Link.State is not (GmpLinkState.Disconnected or GmpLinkState.Faulted))
            Link.TransitionTo(GmpLinkState.Disconnected); // reset

        // The transport is opened outside the try, so a failure here leaves the state unchanged
        // instead of marking it Faulted.
        await OpenTransportAsync(ct).ConfigureAwait(false);
        Link.TransitionTo(GmpLinkState.TransportOpen);
        try
        {
            // Pairing runs only when no stored pairing is reported; by default that is every
            // connect, because HasPairingAsync returns false unless overridden.
            if (!await HasPairingAsync(ct).ConfigureAwait(false))
            {
                Link.TransitionTo(GmpLinkState.Pairing);
                await PairAsync(ct).ConfigureAwait(false);
            }
            // Paired is reached on both paths, so the session is opened from the same state
            // whether or not pairing ran this time.
            Link.TransitionTo(GmpLinkState.Paired);
            await OpenGmpSessionAsync(ct).ConfigureAwait(false);
            Link.TransitionTo(GmpLinkState.SessionOpen);
        }
        catch (FiscalException)
        {
            // Only FiscalException marks the link Faulted; any other exception leaves the state at
            // whatever step it reached.
            Link.TransitionTo(GmpLinkState.Faulted);
            throw;
        }
    }

    protected sealed override async Task DisconnectCoreAsync(CancellationToken ct)
    {
        try
        {
            // The GMP session is closed only when one is open or an operation is in flight; a
            // Faulted or Pairing link skips straight to closing the transport.
            if (Link.State is GmpLinkState.SessionOpen or GmpLinkState.Busy)
                await CloseGmpSessionAsync(ct).ConfigureAwait(false);
            if (Link.State != GmpLinkState.Disconnected)
                await CloseTransportAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if closing throws, so the state machine always ends Disconnected and the
            // next connect starts clean.
            if (Link.State != GmpLinkState.Disconnected)
                Link.TransitionTo(GmpLinkState.Disconnected);
        }
    }

    // ───────────── Sorgu ─────────────

    protected sealed override Task<FiscalStatus> GetStatusCoreAsync(CancellationToken ct)
        => QueryStatusAsync(ct);

    // ───────────── Mali bellek: tüm GMP işlemleri ünite altındadır ─────────────

    protected sealed override Task<FiscalResult> CashierLoginCoreAsync(string cashierId, string pin, CancellationToken ct)
        => ExecAsync(new GmpOperation.CashierLogin(cashierId, pin), ct);

    protected sealed override Task<FiscalResult> BeginReceiptCoreAsync(FiscalReceiptHeader header, CancellationToken ct)
        => ExecAsync(new GmpOperation.BeginReceipt(header), ct);

    protected sealed override Task<FiscalResult> AddLineCoreAsync(FiscalLine line, int departmentNo, CancellationToken ct)
        => ExecAsync(new GmpOperation.AddLine(line, departmentNo), ct);

    protected sealed override Task<FiscalResult> ApplyDiscountCoreAsync(FiscalAdjustment discount, CancellationToken ct)
        => ExecAsync(new GmpOperation.Discount(discount), ct);

    protected sealed override Task<FiscalResult> SubtotalCoreAsync(CancellationToken ct)
        => ExecAsync(new GmpOperation.Subtotal(), ct);

    protected sealed override Task<FiscalResult> AddPaymentCoreAsync(FiscalPayment payment, CancellationToken ct)
        => ExecAsync(new GmpOperation.Payment(payment), ct);

    protected sealed override Task<FiscalResult> CloseReceiptCoreAsync(IReadOnlyList<string> footerLines, CancellationToken ct)
        => ExecAsync(new GmpOperation.CloseReceipt(footerLines), ct);

    protected sealed override Task<FiscalResult> VoidReceiptCoreAsync(string reason, CancellationToken ct)
        => ExecAsync(new GmpOperation.VoidReceipt(reason), ct);

    protected sealed override Task<FiscalResult> XReportCoreAsync(CancellationToken ct)
        => ExecAsync(new GmpOperation.XReport(), ct);

    protected sealed override Task<FiscalResult> ZReportCoreAsync(CancellationToken ct)
        => ExecAsync(new GmpOperation.ZReport(), ct);

    protected sealed override Task<FiscalResult> InfoReceiptCoreAsync(InfoReceipt receipt, CancellationToken ct)
        => ExecAsync(new GmpOperation.PrintInfoReceipt(receipt), ct);

    /// <summary>Mali işlem: oturum açık olmalı; Busy üzerinden çalışır, bitince oturuma döner.</summary>
    private async Task<FiscalResult> ExecAsync(GmpOperation operation, CancellationToken ct)
    {
        // Operations need an open session; while one runs the state is Busy, so a second operation
        // started meanwhile fails this check.
        Link.Require(GmpLinkState.SessionOpen);
        Link.TransitionTo(GmpLinkState.Busy);
        try
        {
            // Other exceptions, including non-transient FiscalExceptions, leave the session
            // usable; the finally block returns it to SessionOpen.
            return await ExecuteOperationAsync(operation, ct).ConfigureAwait(false);
        }
        catch (FiscalTransientException)
        {
            // Yarım kalmış fiş/sessiz kesilmiş bağlantı: oturum artık güvenilir değil.
            Link.TransitionTo(GmpLinkState.Faulted);
            // After this the state is Faulted, not Busy, so the finally block does not return it
            // to SessionOpen and a reconnect is needed.
            throw;
        }
        finally
        {
            // Only Busy is restored to SessionOpen, so a Faulted state set above is never
            // overwritten.
            if (Link.State == GmpLinkState.Busy)
                Link.TransitionTo(GmpLinkState.SessionOpen);
        }
    }

    // ───────────── Alt sınıfın uygulaması gereken sarma katmanı ─────────────

    /// <summary>Taşıma bağlantısını aç (TCP/seri/usb/bulut).</summary>
    protected abstract Task OpenTransportAsync(CancellationToken ct);

    /// <summary>Taşıma bağlantısını kapat.</summary>
    protected abstract Task CloseTransportAsync(CancellationToken ct);

    /// <summary>Eşleme adımı (kalıcı anahtar) — üreticinin ilk kurulum prosedürü.</summary>
    protected abstract Task PairAsync(CancellationToken ct);

    /// <summary>GMP oturumunu aç (TS 577). İş anahtarı gerekiyorsa açma bunun içinde alınabilir
    /// veya <see cref="ExecuteOperationAsync"/> tarafından oturum anahtarıyla izlenebilir.</summary>
    protected abstract Task OpenGmpSessionAsync(CancellationToken ct);

    /// <summary>GMP oturumunu düzgün kapat (oturum yoksayıp anahtarı serbest bırak).</summary>
    protected abstract Task CloseGmpSessionAsync(CancellationToken ct);

    /// <summary>Durum alanlarını doldur (ör. <c>DayOpen</c>, <c>ReceiptOpen</c>, <c>PaperOut</c>).</summary>
    protected abstract Task<FiscalStatus> QueryStatusAsync(CancellationToken ct);

    /// <summary>GMP işlemini (TS 277 serisi) sar ve ÖKC'ye gönder.</summary>
    protected abstract Task<FiscalResult> ExecuteOperationAsync(GmpOperation operation, CancellationToken ct);
}
