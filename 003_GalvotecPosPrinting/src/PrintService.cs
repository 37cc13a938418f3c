using System.Collections.Concurrent;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Printing.Routing;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Printing.Transport;

namespace Galvotec.Pos.Printing;

/// <summary>
/// Yazdırma hattının fasadı: doküman + yazıcı → profil ile Esc/Pos üret → kuyruğa koy → asenkron gönder.
/// Transport factory (örn. DI'daki keyed factory) enjekte edilebilir.
/// </summary>
public sealed class PrintService : IAsyncDisposable
{
  private readonly PrintingOptions _options;
  private readonly Func<PrinterDefinition, IPrinterTransport> _transportFactory;
  private readonly ConcurrentDictionary<string, IPrinterTransport> _transports = new(StringComparer.OrdinalIgnoreCase);

  public PrintService(
    PrintingOptions options,
    IPrintJobStore? store = null,
    Func<PrinterDefinition, IPrinterTransport>? transportFactory = null,
    TimeProvider? time = null)
  {
    _options = options;
    // Without an injected factory, transports are built from the definition by
    // PrinterTransportFactory.
    _transportFactory = transportFactory ?? PrinterTransportFactory.Create;
    Router = new PrinterRouter(options.Routing);
    // A blank queue directory keeps jobs in memory only, so they do not outlive the process;
    // otherwise they are stored as files there.
    store ??= string.IsNullOrWhiteSpace(options.Queue.Directory)
      ? new InMemoryPrintJobStore()
      : new FilePrintJobStore(options.Queue.Directory);
    Queue = new PrintQueue(store, ResolveTransport, options.Queue, time);
  }

  public PrintQueue Queue { get; }
  public PrinterRouter Router { get; }

  /// <summary>Kuyruğu başlatır.</summary>
  public void Start() => Queue.Start();

  /// <summary>Bir yazıcının profilini döndürür (tanım yoksa varsayılan profil).</summary>
  public PrinterProfile ProfileOf(string printerName) =>
    _options.Find(printerName)?.Profile ?? new PrinterProfile();

  /// <summary>Genel doküman (fiş/belge/etiket) — yazıcının profiliyle.</summary>
  public Task<PrintJob> PrintAsync(string printerName, PrintDocument document, CancellationToken ct = default)
  {
    var profile = ProfileOf(printerName);
    // Rendering happens before enqueueing, so the queue stores final bytes and later profile
    // changes do not affect queued jobs.
    return Queue.EnqueueAsync(printerName, EscPosRenderer.Render(document, profile), document.Title, ct);
  }

  /// <summary>
  /// Mutfak fişi: kalemler kategori→yazıcı kurallarıyla (<paramref name="categoryOf"/> = ürün → kategori)
  /// AYRI istasyon fişlerine bölünür; her biri kendi yazıcısının kuyruğuna konur. Atanmamış → atlanır.
  /// </summary>
  public async Task<IReadOnlyList<PrintJob>> PrintKitchenOrderAsync(
    KitchenTicketModel order, Func<KitchenItem, string?> categoryOf,
    ReceiptLabels? labels = null, CancellationToken ct = default)
  {
    var jobs = new List<PrintJob>();
    foreach (var group in Router.Split(order.Items, categoryOf))
    {
      // Items whose category has no routed printer are dropped rather than failing the whole
      // order.
      if (group.PrinterName is null) continue;
      // Each station gets its own copy of the order with only its items, so one ticket per
      // printer.
      var doc = KitchenTicketTemplate.Build(order with { Station = group.Station, Items = group.Items }, labels);
      jobs.Add(await PrintAsync(group.PrinterName, doc, ct).ConfigureAwait(false));
    }
    return jobs;
  }

  public async ValueTask DisposeAsync() => await Queue.DisposeAsync().ConfigureAwait(false);

  private IPrinterTransport? ResolveTransport(string printerName)
  {
    // Fast path; GetOrAdd below may still call the factory twice under a race, keeping only one
    // result.
    if (_transports.TryGetValue(printerName, out var cached)) return cached;
    var def = _options.Find(printerName);
    // Unknown printer names yield null and are never cached, so a definition added later is not
    // picked up unless Find returns it.
    return def is null ? null : _transports.GetOrAdd(printerName, _ => _transportFactory(def));
  }
}
