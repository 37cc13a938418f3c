/*
 * Supports the printer setup screen's scan and test endpoints. ScanAsync reads the Windows printer
 * list and a network scan under a one-at-a-time gate, then Merge drops anything already defined in
 * the host settings. ProbeAsync checks the target, builds a library printer from a settings object
 * holding only that printer, renders a test sheet to ESC/POS bytes, and either captures them in
 * preview mode or sends them once. Transport failures come back as a result instead of an
 * exception.
 */
using System.Globalization;
using System.Net;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Printing.Discovery;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Printing.Text;
using Galvotec.Pos.Printing.Transport;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Yazıcı kurulum ekranının tarama ve sınama uçları için destek hizmeti.
/// Ağ taraması <see cref="NetworkPrinterScanner"/>, Windows yazıcı envanteri
/// <see cref="WindowsPrinterCatalog"/> ile yapılır.
/// </summary>
public sealed class PrinterSetupService
{
    private readonly PrintingHost host;
    private readonly ILogger<PrinterSetupService> logger;
    private readonly SemaphoreSlim scanGate = new(1, 1); // aynı anda yalnız bir tarama
    /// <summary>
    /// Both scan sources live in replaceable delegates; the internal properties below let
    /// same-assembly code swap what ScanAsync calls.
    /// </summary>
    private Func<CancellationToken, Task<IReadOnlyList<string>>> networkScan;
    private Func<IReadOnlyList<WindowsPrinterInfo>> windowsList;

    public PrinterSetupService(PrintingHost host, ILogger<PrinterSetupService> logger)
    {
        this.host = host;
        this.logger = logger;
        networkScan = ct => new NetworkPrinterScanner().ScanAsync(null, ct);
        windowsList = WindowsPrinterCatalog.List;
    }

    internal Func<CancellationToken, Task<IReadOnlyList<string>>> NetworkScan { get => networkScan; set => networkScan = value; }
    internal Func<IReadOnlyList<WindowsPrinterInfo>> WindowsList { get => windowsList; set => windowsList = value; }

    public async Task<PrinterScanResultDto> ScanAsync(CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await scanGate.WaitAsync(ct);
        try
        {
            var windows = WindowsList();
            var hosts = await NetworkScan(ct);
            // Merge is lazy, so it is materialized here while the gate is still held.
            return new PrinterScanResultDto([.. Merge(host.Settings.Printers, windows, hosts)]);
        }
        finally
        {
            scanGate.Release();
        }
    }

    /// <summary>
    /// Zaten tanımlı olanlar listeden elenir (Windows adı aynıysa ya da portundaki IP zaten tanımlı bir ağ
    /// yazıcısının host'uysa); Windows portunda görülen IP'ler ağ taramasından da elenir.
    /// </summary>
    public static IEnumerable<DiscoveredPrinterDto> Merge(
        IReadOnlyCollection<PrinterDefinitionDto> defined,
        IEnumerable<WindowsPrinterInfo> windows,
        IEnumerable<string> hosts)
    {
        // Names and hosts compare case-insensitively; a null Windows name or host becomes an empty
        // string.
        var knownWindows = defined.Where(p => p.Transport == PrinterTransportKind.WindowsPrinter)
            .Select(p => p.WindowsPrinterName ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var knownHosts = defined.Where(p => p.Transport == PrinterTransportKind.Tcp)
            .Select(p => (p.Host ?? "").Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var w in windows.Where(w => !PrinterDiscoveryRules.IsVirtual(w)))
        {
            var portHost = PrinterDiscoveryRules.IpInPort(w.Port);
            var known = knownWindows.Contains(w.Name) || (portHost is not null && knownHosts.Contains(portHost));
            if (portHost is not null) knownHosts.Add(portHost); // aynı cihaz ağ taramasında yeniden listelenmez
            if (!known)
                yield return new(PrinterTransportKind.WindowsPrinter, w.Name, w.Name, null, 9100);
        }

        // n counts only hosts that are yielded, so labels stay consecutive ("Ağ yazıcısı 1", "2",
        // ...) even when hosts are skipped.
        var n = 0;
        foreach (var h in hosts.Where(h => !knownHosts.Contains(h)))
            yield return new(PrinterTransportKind.Tcp, $"Ağ yazıcısı {++n}", null, h, 9100);
    }

    /// <summary>
    /// Test baskısı: kısa zaman aşımlarıyla ve yeniden denemeden tek gönderim yapar; önizleme açıksa
    /// fiziksel yazıcıya gönderilmez.
    /// </summary>
    public async Task<PrinterProbeResultDto> ProbeAsync(PrinterProbeRequest r, CancellationToken ct)
    {
        // A blank printer name is replaced by the label before validation and mapping.
        var probed = r.Printer with { Name = string.IsNullOrWhiteSpace(r.Printer.Name) ? r.Label : r.Printer.Name };
        EnsureProbeable(probed);
        // The single-printer settings object exists only so the mapper can produce this printer's
        // library form; index 0 is that printer.
        var library = PrintingSettingsMapper.ToLibrary(new PrintingSettingsDto { Printers = [probed] }, "").Printers[0];
        // Short timeouts of 2 s to connect and 5 s to write, with no immediate retries, keep a
        // dead printer from blocking the setup screen.
        library.Timeouts = new PrinterTransportOptions { ConnectTimeoutMs = 2000, WriteTimeoutMs = 5000, ImmediateRetries = 0 };

        // The Turkish-letters kind prints its own trial sheet; every other kind prints
        // BuildDocument. Both render with this printer's profile.
        var bytes = EscPosRenderer.Render(r.Kind == PrintTestKind.TurkishLetters
            ? TurkishLetterTrialSheet.Build(r.Label) : BuildDocument(r.Label), library.Profile);

        if (host.PreviewActive) // önizlemede fiziksel yazıcıya dokunulmaz
        {
            host.Capture(library, bytes);
            return new(false, true, null);
        }

        try
        {
            await PrinterTransportFactory.Create(library).SendAsync(bytes, ct);
            return new(true, false, null);
        }
        catch (PrinterTransportException ex)
        {
            logger.LogInformation("'{Label}' için test baskısı başarısız: {Reason}", r.Label, ex.Message);
            return new(false, false, ex.Message);
        }
    }

    /// <summary>
    /// Sınanabilir hedef: Windows için dolu bir yazıcı adı; ağ için özel ağda bir IP adresi ve 9100 portu.
    /// </summary>
    public static void EnsureProbeable(PrinterDefinitionDto p)
    {
        var valid = p.Transport switch
        {
            PrinterTransportKind.WindowsPrinter => !string.IsNullOrWhiteSpace(p.WindowsPrinterName),
            PrinterTransportKind.Tcp => IPAddress.TryParse(p.Host, out var addr)
                && PrinterDiscoveryRules.IsPrivate(addr) && p.Port == 9100,
            _ => false,
        };
        if (!valid)
            throw new DomainException("Bu yazıcı sınanamaz: Windows yazıcısı adı yok ya da ağ adresi özel ağda değil / port 9100 değil.", "PRINTER-PROBE-TARGET-INVALID");
    }

    public static PrintDocument BuildDocument(string label) =>
        PrinterTestSheet.AppendTo(new PrintDocument("Yazıcı Kurulum Testi")
            .Center(label.ToUpper(CultureInfo.GetCultureInfo("tr-TR")), bold: true, size: TextSize.Double)
            .Center("Yazıcı Kurulum Testi", false, TextSize.Normal)
            .Separator('-').Text("Saat:", TextAlign.Left)
            .Columns("Tarih/Saat", DateTimeOffset.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)))
            .Separator('-').Center("Bu alanı silmeyiniz", false, TextSize.Normal).Cut();
}
