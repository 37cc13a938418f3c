/*
 * Turns order lines that have gone to the kitchen into cup labels and queues them on the
 * configured label printer. Schedule starts a background run of PrintAsync and tracks it in
 * _pending so DrainAsync can wait for it. PrintAsync opens its own DI scope, loads the settings
 * and the order, filters the lines, and builds one CupLabelData per unit up to MaxLabelsPerJob.
 * EnqueueAsync then renders and encodes the labels as one batch job or as one job per label, and
 * Publish records what was printed in the bounded _recent queue. The _stopping flag, set when the
 * application begins stopping, blocks new scheduling and cuts enqueue loops short.
 */
using System.Collections.Concurrent;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Labels;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Karton etiketini yazar: siparişin mutfağa giden kalemlerinden her birini çıkarıp
/// birim sayısı kadar etiket olarak etiket yazıcısının kuyruğuna atar.
/// Hem siparişin mutfağa gönderilmesinin peşinden (otomatik) hem yeniden basma uçlarından çağrılır.
/// </summary>
public sealed class CupLabelService
{
    /// <summary>Sipariş başına azami etiket sayısı. Fazlası basılmaz; yazıcıya uyarı düşülür.</summary>
    public const int MaxLabelsPerJob = 100;

    /// <summary>Etiket işinin baskı politikası: 10 dakikalık süre.</summary>
    public static readonly PrintJobPolicy LabelPolicy =
        new(TimeSpan.FromMinutes(10), true);

    /// <summary>
    /// Source text for takeaway orders, and the fallback for channel orders whose channel name is
    /// blank.
    /// </summary>
    private const string TakeawayText = "Paket";

    private readonly PrintingHost _host;
    /// <summary>
    /// Each operation creates its own scope and resolves a PosDbContext from it, so no context is
    /// kept in a field.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsCache _restaurant;
    private readonly CupLabelSettingsStore _store;
    private readonly ILogger<CupLabelService> _logger;
    private readonly TimeProvider _time;

    // Process yaşamı boyunca; son basılan etiketler (en fazla 200).
    private readonly ConcurrentQueue<CupLabelPrinted> _recent = new();

    /// <summary>
    /// Maps each scheduled job's key to its unwrapped task; the job's finally block removes the
    /// entry, so only unfinished jobs remain here.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _pending = new();

    /// <summary>
    /// Incremented once per scheduled job; it supplies the _pending key and backs ScheduledCount,
    /// so it counts jobs scheduled, not jobs completed.
    /// </summary>
    private long _scheduled;
    /// <summary>
    /// Volatile because the stopping callback writes it on one thread while scheduled jobs read it
    /// on pool threads.
    /// </summary>
    private volatile bool _stopping;

    public CupLabelService(
        PrintingHost host, IServiceScopeFactory scopes, SettingsCache restaurant,
        CupLabelSettingsStore store, ILogger<CupLabelService> logger, TimeProvider? time = null,
        IHostApplicationLifetime? lifetime = null)
    {
        // The provider supplies both the publish timestamp and the time zone that label times are
        // shown in; without one, the system clock is used.
        _time = time ?? TimeProvider.System;
        _host = host;
        _scopes = scopes;
        _restaurant = restaurant;
        _store = store;
        _logger = logger;
        // Uygulama durmaya başlayınca yeni etiket işi kuyruğa atılmaz.
        lifetime?.ApplicationStopping.Register(() => _stopping = true);
    }

    public void Schedule(Guid orderId, IReadOnlyCollection<Guid> lineIds)
    {
        // These cases return without incrementing the counter, so they never show up in
        // ScheduledCount.
        if (!_host.IsStarted || lineIds.Count == 0 || _stopping)
        {
            return;
        }
        // A null cache does not block scheduling; PrintAsync reloads the settings and checks
        // Enabled again, so only cached settings that are explicitly disabled stop the job here.
        CupLabelSettingsDto? cached = _store.Cached;
        if (cached is not null && !cached.Enabled)
        {
            return;
        }
        // Copies the ids so that later changes to the caller's collection cannot reach the
        // background job.
        List<Guid> ids = lineIds.ToList();
        // Interlocked gives each job a unique key even when Schedule runs concurrently.
        long key = Interlocked.Increment(ref _scheduled);
        // The task is created cold so that it is stored in _pending before it can run; this way
        // the TryRemove in finally always finds the entry and cannot leave a stale one behind.
        Task<Task> task = new Task<Task>(async () =>
        {
            try
            {
                await PrintAsync(orderId, ids, false, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the tracked task completes normally
                // and DrainAsync does not fault.
                _logger.LogWarning(ex, "Karton etiketi basılamadı, sipariş {OrderId}", new object[]
                {
                    orderId
                });
            }
            finally
            {
                _pending.TryRemove(key, out _);
            }
        });
        // Unwrap yields a task that finishes when the async body finishes, not when it first
        // awaits.
        _pending[key] = task.Unwrap();
        // Runs on the thread pool rather than on the caller's context.
        task.Start(TaskScheduler.Default);
    }

    public long ScheduledCount
    {
        get
        {
            // Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms.
            return Interlocked.Read(ref _scheduled);
        }
    }

    /// <summary>Planlanmış etiket işlerinin tümü bitene kadar bekler.</summary>
    public Task DrainAsync()
    {
        // Takes a snapshot, so jobs scheduled after this call are not awaited; an empty map gives
        // an already completed task.
        return Task.WhenAll(_pending.Values.ToArray());
    }

    /// <summary>Yeni mutfak fişlerindeki kalem kimlikleri, tekrarsız.</summary>
    public static IReadOnlyList<Guid> NewLineIds(IReadOnlyList<KitchenTicketEvent> tickets)
    {
        // A null list yields an empty result instead of throwing.
        if (tickets == null)
        {
            return new List<Guid>();
        }
        // Only New tickets count, and Distinct collapses a line that appears on more than one
        // ticket.
        return tickets
            .Where(t => t.Kind == KitchenTicketKind.New)
            .SelectMany(t => t.Lines.Select(l => l.LineId))
            .Distinct()
            .ToList();
    }

    public IReadOnlyList<CupLabelPrinted> Recent(int take = 50)
    {
        // _recent is oldest-first, so Reverse returns the newest first; take is clamped to 1..200,
        // so 0 returns one entry and 500 returns at most 200.
        return _recent.Reverse().Take(Math.Clamp(take, 1, 200)).ToList();
    }

    public async Task<CupLabelRuntimeDto> RuntimeAsync(PosDbContext db, CancellationToken ct)
    {
        // Reports Disabled when the feature is off, the host is not running or the printer is
        // unknown; otherwise it returns the ids of products labeled by product or by category.
        CupLabelSettingsDto s = await _store.GetAsync(db, ct);
        if (!s.Enabled || !_host.IsStarted || !PrinterExists(s.PrinterName))
        {
            return CupLabelRuntimeDto.Disabled;
        }
        var products = await db.Products
            .AsNoTracking()
            .Select(p => new { p.Id, p.CategoryId })
            .ToListAsync(ct);
        return new CupLabelRuntimeDto(true, s.AskCustomerName,
            products.Where(p => s.IsLabeled(p.Id, p.CategoryId)).Select(p => p.Id).ToList());
    }

    /// <summary>Siparişin verilen kalemlerinden mutfağa gönderilmiş ve etiketlenen ürünlere ait
    /// olanlar için etiketleri basar; basılan etiket sayısını döndürür.</summary>
    public async Task<int> PrintAsync(Guid orderId, IReadOnlyCollection<Guid> lineIds, bool reprint, CancellationToken ct)
    {
        // Each skip condition in this method returns 0 rather than throwing.
        if (!_host.IsStarted || lineIds.Count == 0)
        {
            return 0;
        }
        using IServiceScope scope = _scopes.CreateScope();
        PosDbContext db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        CupLabelSettingsDto settings = await _store.GetAsync(db, ct);
        if (!settings.Enabled)
        {
            return 0;
        }
        if (!PrinterExists(settings.PrinterName))
        {
            _logger.LogWarning("Karton etiketi yazıcısı '{Name}' bu aygıtta yok", new object[]
            {
                settings.PrinterName
            });
            return 0;
        }
        // Split query loads lines and modifiers in separate queries instead of one joined result.
        Order? order = await db.Orders.AsNoTracking()
            .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .AsSplitQuery()
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        if (order == null)
        {
            return 0;
        }
        // Keeps only requested lines that are not voided and were already sent, ordered by LineNo
        // so labels follow the order's line sequence.
        List<OrderLine> lines = order.Lines
            .Where(l => lineIds.Contains(l.Id) && !l.IsVoided && l.SentAt.HasValue)
            .OrderBy(l => l.LineNo)
            .ToList();
        if (lines.Count == 0)
        {
            return 0;
        }
        List<Guid> productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        // A product missing from the table has no entry here, so the TryGetValue below drops its
        // lines.
        Dictionary<Guid, Guid> categoryOf = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);
        List<OrderLine> labeled = lines
            .Where(l => categoryOf.TryGetValue(l.ProductId, out Guid categoryId) && settings.IsLabeled(l.ProductId, categoryId))
            .ToList();
        if (labeled.Count == 0)
        {
            return 0;
        }
        RestaurantSettings restaurant = await _restaurant.GetAsync(db, ct);

        List<(Guid LineId, CupLabelData Data)> labelsAndLine = new List<(Guid LineId, CupLabelData Data)>();
        // Example: quantities 2, 1.5 and 0 give 2 + 2 + 1 = 5 labels; any sum above 100 is capped
        // at 100.
        int total = Math.Min(MaxLabelsPerJob, labeled.Sum(LabelCount));
        int index = 0;
        // Customer name and source are computed once and shared by every label of the order.
        string? customerName = CustomerLabel(order);
        string? track = SourceLabel(order);
        foreach (OrderLine line in labeled)
        {
            IReadOnlyList<string> drinkOptions = DrinkOptions(line);
            if (track != null)
            {
                // Puts the source first, so it prints as the first option line.
                drinkOptions = drinkOptions.Prepend(track).ToList();
            }
            // Stops once the cap is reached, so later lines may get fewer labels or none; with the
            // cap at 100, a first line of 98 units leaves 2 labels for the second line.
            for (int i = 0; i < LabelCount(line) && labelsAndLine.Count < total; i++)
            {
                // SentAt is non-null because the filter required it. A normal print numbers labels
                // 1..total across all lines, while a reprint shows 1/1 on each label. Temperature
                // is guessed from the product name and the options, including the prepended
                // source.
                labelsAndLine.Add((line.Id, new CupLabelData
                {
                    CustomerName = customerName,
                    DrinkName = line.ProductName,
                    Options = drinkOptions,
                    Note = line.Note,
                    OrderNo = order.OrderNo,
                    SentAt = TimeZoneInfo.ConvertTime(line.SentAt!.Value, _time.LocalTimeZone),
                    Index = reprint ? 1 : ++index,
                    Count = reprint ? 1 : total,
                    BusinessName = restaurant.RestaurantName,
                    FooterNote = settings.FooterNote,
                    Temperature = CupLabelData.Guess(line.ProductName, drinkOptions)
                }));
            }
        }

        // Recomputed without the cap; the alert reports how many labels were dropped.
        int requested = labeled.Sum(LabelCount);
        if (total < requested)
        {
            _logger.LogWarning("Etiket sayısı {Max} sınırını aştı, sipariş {OrderNo}", new object[]
            {
                MaxLabelsPerJob,
                order.OrderNo
            });
            _host.Alert(settings.PrinterName,
                $"Karton etiketi sınırı ({MaxLabelsPerJob}) aşıldı: {requested - total} etiket basılmadı, sipariş #{order.OrderNo}.");
        }

        // Only these exception types are caught and turned into 0; others propagate. If a failure
        // happens partway through the per-label loop, the earlier jobs stay queued even though
        // nothing is published.
        try
        {
            string prefix = $"Karton etiketi, sipariş #{order.OrderNo}";
            await EnqueueAsync(
                settings,
                labelsAndLine.Select(l => l.Data).ToList(),
                d => $"{prefix} {d.Index} / {d.Count}" + (reprint ? " (yeniden baskı)" : ""),
                ct,
                $"{prefix} {labelsAndLine.Count} etiket" + (reprint ? " (yeniden baskı)" : ""));
        }
        catch (Exception ex) when (ex is LabelFontsUnavailableException || ex is ArgumentException
                                   || ex is InvalidOperationException || ex is IOException)
        {
            _logger.LogWarning(ex, "Etiket basılamadı, sipariş {OrderNo}", new object[]
            {
                order.OrderNo
            });
            return 0;
        }

        // One timestamp is used for the whole batch, with one record per label carrying its line
        // id.
        DateTimeOffset now = _time.GetUtcNow();
        foreach ((Guid lineId, CupLabelData data) in labelsAndLine)
        {
            Publish(new CupLabelPrinted(orderId, lineId, data, reprint, settings.PrinterName, now));
        }
        // Returns the number of labels built, not the number of jobs; the batch path queues them
        // all as a single job.
        return labelsAndLine.Count;
    }

    /// <summary>Tek kalemi ya da kalem verilmezse siparişin tüm kalemlerini yeniden basar.</summary>
    public async Task<int> ReprintAsync(Guid orderId, Guid? lineId, CancellationToken ct)
    {
        IReadOnlyCollection<Guid> ids;
        if (lineId.HasValue)
        {
            // PrintAsync still filters this line, so a voided, unsent or unknown line gives 0.
            ids = [lineId.Value];
        }
        else
        {
            using IServiceScope scope = _scopes.CreateScope();
            // Loads every line of the order, voided ones included; PrintAsync does the filtering.
            ids = await scope.ServiceProvider.GetRequiredService<PosDbContext>().OrderLines
                .AsNoTracking()
                .Where(l => l.OrderId == orderId)
                .Select(l => l.Id)
                .ToListAsync(ct);
        }
        // Reprint mode numbers each label 1/1 and marks the job descriptions.
        return await PrintAsync(orderId, ids, true, ct);
    }

    public async Task<PrintJob> PrintTestAsync(CupLabelSettingsDto requested, CancellationToken ct)
    {
        if (!_host.IsStarted)
        {
            throw new DomainException("Karton etiketi test baskısı yapılamadı: {0}", new object[] { "yazdırma servisi çalışmıyor." });
        }
        // The requested settings may be unsaved; normalizing first means validation and printing
        // use the same values.
        CupLabelSettingsDto settings = CupLabelSettingsStore.Normalize(requested);
        if (!settings.Enabled)
        {
            throw new DomainException("Karton etiketi test baskısı yapılamadı: {0}", new object[] { "karton etiketi kapalı." });
        }
        // Checked against the printers the host currently knows.
        CupLabelSettingsStore.Validate(settings, _host.Settings.Printers, null);
        string businessName;
        using (IServiceScope scope = _scopes.CreateScope())
        {
            businessName = (await _restaurant.GetAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct)).RestaurantName;
        }
        // A fixed sample label; with the counter shown it reads 1 / 2 even though only one label
        // is sent.
        CupLabelData sample = new CupLabelData
        {
            CustomerName = "Deniz",
            DrinkName = "Latte",
            Options = ["Büyük", "Yulaf sütü", "+ Ekstra shot"],
            OrderNo = 27,
            SentAt = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone),
            Index = 1,
            Count = 2,
            BusinessName = businessName,
            FooterNote = settings.FooterNote
        };
        try
        {
            // Returns the job queued for the single sample label.
            return (await EnqueueAsync(settings, [sample], _ => "Karton etiketi test baskısı", ct))[0];
        }
        catch (LabelFontsUnavailableException ex)
        {
            // A font failure becomes a DomainException with its message; other exceptions
            // propagate unchanged.
            throw new DomainException("Karton etiketi test baskısı yapılamadı: {0}", new object[] { ex.Message });
        }
    }

    public async Task<bool> IsLabelPrinterAsync(PrinterDefinitionDto printer, CancellationToken ct)
    {
        // Printers of kind Label answer without touching the database; any other kind is decided
        // against the stored settings.
        if (printer.Kind == PrinterKind.Label)
        {
            return true;
        }
        using IServiceScope scope = _scopes.CreateScope();
        CupLabelSettingsDto settings = await _store.GetAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct);
        return CupLabelSettingsStore.IsLabelPrinter(printer, settings);
    }

    public async Task<PrintJob> PrintTestForPrinterAsync(string printerName, CancellationToken ct)
    {
        CupLabelSettingsDto settings;
        using (IServiceScope scope = _scopes.CreateScope())
        {
            settings = await _store.GetAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct);
        }
        // The with expression keeps the stored settings and only swaps the printer name.
        return await PrintTestAsync(settings with { PrinterName = printerName }, ct);
    }

    public static bool IsSharedEscPos(CupLabelSettingsDto s, PrinterDefinitionDto printer)
    {
        // Shared means ESC/POS output going to a printer not declared as a label printer;
        // EnqueueAsync batches labels for such printers.
        return s.Language == CupLabelLanguage.EscPos && printer.Kind != PrinterKind.Label;
    }

    public static CupLabelLayout Layout(CupLabelSettingsDto s)
    {
        // EnqueueAsync overrides width, dpi and logo on this layout with the effective media
        // values.
        return new CupLabelLayout
        {
            WidthMm = s.WidthMm,
            HeightMm = s.HeightMm,
            Dpi = s.Dpi,
            MarginMm = s.MarginMm,
            Style = s.Template,
            ShowBusinessName = s.ShowBusinessName,
            ShowDateTime = s.ShowDateTime,
            ShowCounter = s.ShowCounter,
            ShowOrderNo = s.ShowOrderNo,
            ShowLogo = s.ShowLogo
        };
    }

    private bool PrinterExists(string name)
    {
        // Case-insensitive, matching the lookup EnqueueAsync uses to find the printer.
        return _host.Settings.Printers.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static int LabelCount(OrderLine line)
    {
        // Rounds up and forces at least one label: 0.5 gives 1, 2 gives 2, 2.1 gives 3, and 0 or a
        // negative quantity gives 1.
        return Math.Max(1, (int)Math.Ceiling(line.Quantity));
    }

    /// <summary>Etikette görünecek müşteri adı: önce siparişe özel etiket adı, paket siparişlerde
    /// müşteri adının ilk kelimesi (en çok 30 karakter), yoksa kaynak ve sipariş numarası.</summary>
    internal static string? CustomerLabel(Order order)
    {
        // An explicit label name wins for any order type.
        if (!string.IsNullOrWhiteSpace(order.CustomerLabelName))
        {
            return order.CustomerLabelName;
        }
        // Other order types print no customer name.
        if (order.Type is not (OrderType.TakeAway or OrderType.Channel))
        {
            return null;
        }
        // Takes the first word and strips trailing dots and commas, so "Ali K." gives "Ali".
        string? text = order.CustomerName?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.TrimEnd('.', ',');
        // A single character such as "A." is rejected and falls through to the source-number form,
        // for example "Paket-42".
        if (!string.IsNullOrWhiteSpace(text) && text.Length > 1)
        {
            if (text.Length <= 30)
            {
                return text;
            }
            // Longer names are cut to 30 characters.
            return text.Substring(0, 30);
        }
        return $"{ShortSourceLabel(order)}-{order.OrderNo}";
    }

    /// <summary>Seçeneklerin başına eklenen sipariş kaynağı: paket siparişte sabit metin,
    /// kanal siparişinde kanal adı.</summary>
    internal static string? SourceLabel(Order order)
    {
        string? result;
        switch (order.Type)
        {
            case OrderType.TakeAway:
                result = TakeawayText;
                break;
            case OrderType.Channel:
                // A blank channel name falls back to the takeaway text; otherwise the name is
                // trimmed.
                result = string.IsNullOrWhiteSpace(order.ChannelName) ? TakeawayText : order.ChannelName.Trim();
                break;
            default:
                result = null;
                break;
        }
        return result;
    }

    private static string ShortSourceLabel(Order order)
    {
        if (order.Type == OrderType.Channel)
        {
            // Uses only the channel's first word, so a channel "North Kiosk" on order 42 gives
            // "North-42".
            string? first = order.ChannelName?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (first != null && first.Length > 0)
            {
                return first;
            }
        }
        return TakeawayText;
    }

    /// <summary>Porsiyon ve modifiye listesi; aynı modifiye birden çok kez varsa adediyle yazılır.</summary>
    internal static IReadOnlyList<string> DrinkOptions(OrderLine line)
    {
        // The portion name comes first, followed by the modifiers.
        List<string> options = new List<string>();
        if (!string.IsNullOrWhiteSpace(line.PortionName))
        {
            options.Add(line.PortionName.Trim());
        }
        // Grouping is by name and kind together, so the same name added as an extra and as a
        // removal gives two entries; two identical extras named Shot print as "2x + Shot".
        foreach (IGrouping<(string Name, ModifierKind Kind), OrderLineModifier> group in line.Modifiers.GroupBy(m => (m.Name, m.Kind)))
        {
            string text = group.Key.Kind switch
            {
                ModifierKind.Extra => "+ " + group.Key.Name,
                ModifierKind.Remove => "- " + group.Key.Name,
                _ => group.Key.Name
            };
            options.Add(group.Count() <= 1 ? text : $"{group.Count()}x {text}");
        }
        return options;
    }

    private async Task<IReadOnlyList<PrintJob>> EnqueueAsync(
        CupLabelSettingsDto s, IReadOnlyList<CupLabelData> labels, Func<CupLabelData, string> description,
        CancellationToken ct, string? batchDescription = null)
    {
        // First throws InvalidOperationException when the printer is missing; PrintAsync catches
        // that and returns 0.
        PrinterDefinitionDto printer = _host.Settings.Printers
            .First(p => p.Name.Equals(s.PrinterName, StringComparison.OrdinalIgnoreCase));
        BillReceiptSettingsDto? receipt = _host.Settings.Receipt;
        // The receipt logo takes priority; the label's own logo is used only when there is no
        // receipt logo or it fails to decode.
        MonoBitmap? logo = receipt is not null && receipt.HasLogo
            ? MonoBitmap.TryFromBase64(receipt.LogoWidth, receipt.LogoHeight, receipt.LogoData)
            : null;
        logo ??= s.HasOwnLogo ? MonoBitmap.TryFromBase64(s.LogoWidth, s.LogoHeight, s.LogoData) : null;
        var language = s.Language;
        (double widthMm, int dpi) = CupLabelSettingsStore.EffectiveMedia(s, printer);
        CupLabelLayout layout = Layout(s) with { WidthMm = widthMm, Dpi = dpi, Logo = s.ShowLogo ? logo : null };
        LabelMedia media = new LabelMedia
        {
            WidthMm = widthMm,
            HeightMm = s.HeightMm,
            GapMm = s.GapMm,
            Dpi = dpi,
            Rotate180 = s.Rotate180,
            InvertBits = s.InvertColors
        };

        // A shared ESC/POS printer with several labels gets one combined job; otherwise each label
        // becomes its own job, including a single label on a shared printer.
        if (IsSharedEscPos(s, printer) && labels.Count > 1)
        {
            // Checked before anything is queued, so nothing from this batch reaches the printer.
            if (_stopping)
            {
                _logger.LogWarning("Servis duruyor; {Count} etiket '{Printer}' yazıcısına gönderilmedi", new object[]
                {
                    labels.Count,
                    printer.Name
                });
                return Array.Empty<PrintJob>();
            }
            byte[] batch = LabelEncoder.Encode(language, labels.Select(d => CupLabelRenderer.Render(d, layout, null)).ToList(), media);
            return [await _host.Service.Queue.EnqueueAsync(printer.Name, batch, batchDescription ?? description(labels[0]), LabelPolicy, ct)];
        }

        List<PrintJob> jobs = new List<PrintJob>(labels.Count);
        foreach (CupLabelData label in labels)
        {
            // Checked before each label, so stopping partway queues only the first labels and logs
            // how many were left.
            if (_stopping)
            {
                _logger.LogWarning("Servis duruyor; {Count} etiket '{Printer}' yazıcısına gönderilmedi", new object[]
                {
                    labels.Count - jobs.Count,
                    printer.Name
                });
                break;
            }
            byte[] data = LabelEncoder.Encode(language, [CupLabelRenderer.Render(label, layout, null)], media);
            // Awaiting each enqueue in turn keeps the queue order the same as the label order.
            jobs.Add(await _host.Service.Queue.EnqueueAsync(printer.Name, data, description(label), LabelPolicy, ct));
        }
        return jobs;
    }

    private void Publish(CupLabelPrinted printed)
    {
        // Trims the oldest entries after adding; concurrent callers can briefly push the count
        // past 200 before the loop catches up.
        _recent.Enqueue(printed);
        while (_recent.Count > 200)
        {
            _recent.TryDequeue(out _);
        }
    }
}
