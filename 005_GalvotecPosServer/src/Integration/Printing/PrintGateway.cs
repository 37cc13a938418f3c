/*
 * Turns server events into printer documents and hands them to the PrintingHost service, which
 * queues them. Most paths follow the same steps: return early when the host is not started,
 * resolve the target printer through the router, and skip with a log line when that printer is not
 * defined in settings. The order data is then mapped into a template model, built into a
 * PrintDocument, and passed to the private PrintAsync wrapper, which logs failures instead of
 * throwing. Bill preview builds the same receipt from sample data and renders it to text without
 * printing, while the two test prints throw on errors and return the queued job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Preview;
using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Printing.Routing;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reservations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// <see cref="IPrintGateway"/>'in Server'daki uygulaması. İşi üretip
/// <see cref="PrintingHost"/>'un kuyruğuna bırakır (veya tek seferlik önizleme basar).
/// </summary>
public sealed partial class PrintGateway : IPrintGateway
{
    /// <summary>
    /// Provides IsStarted, the live Settings and the Service (router plus print queue); every
    /// printing path checks IsStarted before reading Service.
    /// </summary>
    private readonly PrintingHost _host;
    /// <summary>
    /// Each database read opens its own scope and disposes it when the read ends, so no
    /// PosDbContext is held by the gateway between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsCache _settings;
    private readonly Microsoft.Extensions.Logging.ILogger<PrintGateway> _logger;
    /// <summary>
    /// May be null; Watermark then treats the licence as not being a trial.
    /// </summary>
    private readonly Galvotec.Pos.Server.Integration.Licensing.ServerLicense? _license;
    /// <summary>
    /// May be null; LoyaltyCloud then reports loyalty as disabled with no cloud URL.
    /// </summary>
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<Galvotec.Pos.Server.Integration.LoyaltyOptions>? _loyalty;
    /// <summary>
    /// May be null; cup label scheduling is then skipped, and the test paths treat every printer as
    /// a normal receipt printer.
    /// </summary>
    private readonly CupLabelService? _cupLabels;

    public PrintGateway(PrintingHost host, IServiceScopeFactory scopes, SettingsCache settings,
        Microsoft.Extensions.Logging.ILogger<PrintGateway> logger,
        Galvotec.Pos.Server.Integration.Licensing.ServerLicense? license = null,
        Microsoft.Extensions.Options.IOptionsMonitor<Galvotec.Pos.Server.Integration.LoyaltyOptions>? loyalty = null,
        CupLabelService? cupLabels = null)
    {
        _host = host;
        _scopes = scopes;
        _settings = settings;
        _logger = logger;
        _license = license;
        _loyalty = loyalty;
        _cupLabels = cupLabels;
    }

    /// <summary>
    /// Bardak etiketi işini <see cref="CupLabelService"/>'e zamanlar. Fire-and-forget:
    /// siparişin commit'i baskıyı beklemez.
    /// </summary>
    public System.Threading.Tasks.Task PrintCupLabelsAsync(
        System.Guid orderId, System.Collections.Generic.IReadOnlyCollection<System.Guid> lineIds,
        System.Threading.CancellationToken ct)
    {
        // Only schedules the work and returns an already completed task; the cancellation token is
        // not passed to the scheduler.
        _cupLabels?.Schedule(orderId, lineIds);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>İstemcinin Hesap Al basmasına gerek kalmadan sunucunun kendisi hesabın
    /// çıktısını aldığını söyler (Ayarlar → Fiş → Otomatik basım). Bu durumda istemci de
    /// Hesap Al'da <c>false</c> geçip çift çıktıyı önler.</summary>
    public bool AutoPrintBillOnRequest =>
        _host.IsStarted && _host.Settings.Receipt.AutoPrintOnBillRequest;

    /// <summary>
    /// Sadakat Bulut ayarı anlık okunur (Ayarlar ekranından değişince yeniden başlatmaya
    /// gerek kalmaz). DI'da yoksa (test/geliştirme) güvenli varsayılan: kapalı.
    /// </summary>
    private (bool Enabled, string? CloudBaseUrl) LoyaltyCloud()
    {
        // CurrentValue is read on every call, so a changed LoyaltyOptions value applies to the
        // next receipt without rebuilding the gateway.
        var o = _loyalty?.CurrentValue;
        return o is null ? (false, null) : (o.Enabled, o.CloudBaseUrl);
    }

    public async System.Threading.Tasks.Task PrintDeliveryTicketAsync(
        Galvotec.Pos.Printing.Templates.DeliveryTicketModel ticket, System.Threading.CancellationToken ct)
    {
        // Returns quietly when printing is not running; the caller cannot tell this apart from a
        // successful enqueue.
        if (!_host.IsStarted) return;
        // Servis tipi → hedef yazıcı (Ayarlar → Yazıcılar).
        var printer = _host.Service.Router.ResolveDeliveryPrinter(ticket.ChannelKey);
        // Also covers a null result from the router, which is the case when no printer is mapped
        // for the channel.
        if (!IsPrinterAvailable(printer, "Paket gönderim fişi")) return;

        await PrintAsync(printer, Galvotec.Pos.Printing.Templates.DeliveryTicketTemplate.Build(ticket),
            ct);
    }

    /// <summary>Telefon teslim fişinde numara basılsın mı (Ayarlar → Adisyon ve
    /// Bütçe → Telefon Teslim Fişi).</summary>
    public bool PhoneTicketShowsNumber =>
        _host.Settings.PhoneTicketShowsNumber.GetValueOrDefault();

    /// <summary>
    /// Bu kanal için basacak bir yazıcı var mı?
    /// </summary>
    public bool CanPrintDeliveryTicket(string channelKey) =>
        _host.IsStarted && !string.IsNullOrWhiteSpace(
            _host.Service.Router.ResolveDeliveryPrinter(channelKey));

    public async System.Threading.Tasks.Task PrintEndOfDayAsync(
        Galvotec.Pos.Contracts.Reports.EndOfDayReportDto r, string? fiscalZReportNo,
        string? closedBy, DateTimeOffset? closedAt,
        System.Threading.CancellationToken ct)
    {
        // Silent no-op when the host is not started, matching the other event-driven print paths.
        if (!_host.IsStarted) return;
        // Devir fişi (gün sonu Z raporu) rapor yazıcısına.
        var printer = _host.Service.Router.ReportPrinter;
        if (!IsPrinterAvailable(printer, "Devir fişi")) return;

        // Only the restaurant name is taken from these settings; every figure comes from the
        // report DTO.
        var restaurant = await GetRestaurantAsync(ct);
        // A null collection is not handled here, so the report is expected to always carry a
        // (possibly empty) session list.
        var sessions = r.CashSessions;
        // Cash figures are summed over all sessions, and a missing ExpectedCash counts as 0.
        // CashCounted is filled only when at least one session exists and every session was
        // counted: counts of 100 and 250 give 350, but a second session with no count gives null.
        // Discounts merge line and order discounts. Top products are the ten highest by amount. A
        // null top-up block becomes zeros, and null pre-order lists become empty ones.
        var model = new EndOfDayReportModel
        {
            BusinessName = restaurant.RestaurantName,
            BusinessDate = r.BusinessDate,
            ClosedAt = closedAt,
            ClosedBy = closedBy,
            GrossSales = r.GrossSales,
            NetSales = r.NetSales,
            CheckCount = r.ClosedOrderCount,
            GuestCount = r.GuestCount,
            Payments = r.ByPaymentType.Select(p => new AmountLine(
                    p.Type == PaymentType.MealCard ? $"Yemek Kartı ({p.MealCardType?.ToString()})" : PaymentTypeName(p.Type), p.Amount)).ToList(),
            VatBreakdown = r.ByTaxRate.Select(t => new VatLine(t.RatePercent, t.NetAmount, t.TaxAmount)).ToList(),
            DiscountTotal = r.LineDiscountTotal + r.OrderDiscountTotal,
            ComplimentaryTotal = r.CompTotal,
            VoidCount = r.VoidedLineCount,
            VoidTotal = r.VoidedTotal,
            CashOpening = sessions.Sum(s => s.OpeningCash),
            CashSales = sessions.Sum(s => s.CashSales),
            CashIn = sessions.Sum(s => s.MovementsIn),
            CashOut = sessions.Sum(s => s.MovementsOut),
            CashExpected = sessions.Sum(s => s.ExpectedCash ?? 0m),
            CashCounted = sessions.Count > 0 && sessions.All(s => s.CountedCash.HasValue)
                ? sessions.Sum(s => s.CountedCash!.Value)
                : null,
            FiscalZNo = PrintGateway.FormatFiscalZNo(fiscalZReportNo),
            TopProducts = r.ProductSales.OrderByDescending(p => p.Amount).Take(10)
                .Select(p => new ProductSalesLine(p.ProductName, p.Quantity, p.Amount)).ToList(),
            Watermark = Watermark(r.IsTrialPeriod),
            ExcludedTrialSaleCount = r.ExcludedTrialSaleCount,
            ExcludedTrialSaleTotal = r.ExcludedTrialSaleTotal,
            CounterTopUpCount = r.CounterTopUps?.Count ?? 0,
            CounterTopUpCash = r.CounterTopUps?.Cash ?? 0,
            CounterTopUpCard = r.CounterTopUps?.Card ?? 0,
            CounterTopUpVoidCount = r.CounterTopUps?.VoidCount ?? 0,
            CounterTopUpVoidedCash = r.CounterTopUps?.VoidedCash ?? 0,
            CounterTopUpVoidedCard = r.CounterTopUps?.VoidedCard ?? 0,
            UntransferredPreOrders = (r.UntransferredPreOrders ?? Array.Empty<UntransferredPreOrderDto>())
                .Select(p => new UntransferredPreOrderLine(p.CustomerName, p.TableName, p.EstimatedTotal)).ToList(),
            DismissedPreOrders = (r.DismissedPreOrders ?? Array.Empty<DismissedPreOrderDto>())
                .Select(p => new DismissedPreOrderLine(p.CustomerName, p.TableName, p.EstimatedTotal, p.Reason, p.ApprovedBy, p.WasSentToKitchen)).ToList(),
        };

        // Goes through the logging wrapper, so a queue failure does not break the day-close flow
        // that calls this.
        await PrintAsync(printer, EndOfDayReportTemplate.Build(model), ct);
    }

    /// <summary>Deneme lisansında (veya <paramref name="forceTrial"/> ile zorlanınca)
    /// "(Deneme Sürümü)" filigranı; aksi → null.</summary>
    private string? Watermark(bool forceTrial = false)
    {
        // The trial label is used when forced by the caller or when the current licence is a
        // trial; with no licence service and no force, the result is null.
        if (!forceTrial && !(_license?.Current.IsTrial ?? false)) return null;
        return Galvotec.Pos.Printing.Templates.ReceiptLabels.Turkish.TrialWatermark;
    }


    /// <summary>The category name of each ticket line, for routing by category.</summary>
    private async System.Threading.Tasks.Task<IReadOnlyDictionary<Guid, string>> CategoryStationMap(
        IReadOnlyList<Guid> lineIds, System.Threading.CancellationToken ct)
    {
        // Runs in a private scope so the query does not share a context with the caller.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // Inner joins drop lines whose product or category row is missing. Those lines get no
        // entry, and the later GetValueOrDefault passes null to ResolveStation for them, which
        // gives them the router's default station.
        return await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToDictionaryAsync(
            from l in db.OrderLines
            where lineIds.Contains(l.Id)
            join p in db.Products on l.ProductId equals p.Id
            join c in db.Categories on p.CategoryId equals c.Id
            select new { l.Id, c.Name },
            x => x.Id, x => x.Name, ct);
    }

    public async System.Threading.Tasks.Task PrintKitchenTicketAsync(
        KitchenTicketEvent ticket, System.Threading.CancellationToken ct)
    {
        // A ticket with no lines prints nothing, so neither the category query nor any printer
        // lookup runs.
        if (!_host.IsStarted || ticket.Lines.Count == 0) return;

        var service = _host.Service;
        var router = service.Router;
        // Stays empty when the ticket already names a station or no category stations are
        // configured, so every lookup below returns null.
        IReadOnlyDictionary<Guid, string> categoryByLine = new Dictionary<Guid, string>();

        // Station doluysa kendi kendine yetiyor, satır başına kategori sorgusu gereksiz.
        if (string.IsNullOrWhiteSpace(ticket.Station) && _host.Settings.Routing.CategoryStations.Count > 0)
            categoryByLine = await CategoryStationMap(ticket.Lines.Select(l => l.LineId).ToList(), ct);

        // Ana istasyon (Station ibaresi / kategori eşlemesi)
        var byMain = ticket.Lines.GroupBy(l =>
            !string.IsNullOrWhiteSpace(ticket.Station)
                ? ticket.Station
                : router.ResolveStation(
                    categoryByLine.GetValueOrDefault(l.LineId)),
            StringComparer.OrdinalIgnoreCase);

        // Satır başına ana yazıcı — yama istasyonu aynı yazıcıya ikinci fiş basmasın diye.
        var mainPrinter = new Dictionary<Guid, string>();
        // Each main station gets one ticket with only its own lines. A station with no printer
        // falls back to the receipt printer.
        foreach (var group in byMain)
        {
            var printer = router.ResolvePrinterForStation(group.Key) ?? router.ReceiptPrinter;
            // The main printer is recorded before the availability check, so prep stations are
            // deduplicated against the intended printer even when that printer is not defined.
            foreach (var l in group) mainPrinter[l.LineId] = printer;

            // An undefined printer skips only this station's group; the other groups and the prep
            // tickets still print.
            if (!IsPrinterAvailable(printer, $"Mutfak bileti ({group.Key})")) continue;

            // Each group is awaited in turn, so tickets reach the queue in station order.
            await PrintAsync(printer, KitchenTicketTemplate.Build(KitchenModelFor(ticket, group.Key, group)), ct);
        }

        // Yama istasyonları — satırın ek istasyonlarına da aynı bilet basılır; satırın ana
        // yazıcısıyla aynı yazıcıya düşen yama atlanır (çift basım yok).
        foreach (var (station, printer, subset)
                 in PrepStationPlan(ticket.Lines, mainPrinter, router.ResolvePrinterForStation))
        {
            // Prep tickets pass the same availability check as main tickets, one per (station,
            // printer) pair.
            if (!IsPrinterAvailable(printer, $"Mutfak bileti ({station})")) continue;
            await PrintAsync(printer, KitchenTicketTemplate.Build(KitchenModelFor(ticket, station, subset)), ct);
        }
    }

    /// <summary>Yama istasyonu planı (saf, test edilebilir): bir satırın ek istasyonu,
    /// o satırın ana yazıcısına (<b>mainPrinter</b>) ya da aynı satır için zaten seçilmiş
    /// bir yazıcıya düşüyorsa ikinci basıma girmez. Döner: (yama istasyonu, o yamanın hedef
    /// yazıcısı, o satırlar).</summary>
    internal static IEnumerable<(string Station, string Printer, IReadOnlyList<KitchenTicketLine> Lines)>
        PrepStationPlan(
            IEnumerable<KitchenTicketLine> lines,
            IReadOnlyDictionary<Guid, string> mainPrinter,
            Func<string, string?> resolve)
    {
        // Collects one entry per line for each accepted extra station, before they are grouped.
        var hits = new List<(string Station, string Printer, KitchenTicketLine Line)>();
        foreach (var l in lines)
        {
            // The seen set is rebuilt for each line, so deduplication applies within one line
            // only. Two different lines may still both go to the same prep printer, and are then
            // grouped together below.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The line's main printer is seeded first, so an extra station that resolves to it is
            // never printed a second time.
            if (mainPrinter.GetValueOrDefault(l.LineId) is { } mainP) seen.Add(mainP);

            foreach (var station in l.ExtraStations ?? Array.Empty<string>())
            {
                // Stations the resolver cannot map return null and are dropped.
                var printer = resolve(station);
                if (printer is not null && seen.Add(printer)) // aynı printer aynı satır — tek fiş
                    hits.Add((station, printer, l));
            }
        }
        // Example: line A has main printer P1 and extras Bar→P2 and Dessert→P2, and line B has
        // main printer P2 and extra Bar→P2. A yields only (Bar, P2) because Dessert's P2 is
        // already seen, and B yields nothing. The result is one group, (Bar, P2, [A]), and groups
        // keep the order in which they first appear.
        return hits.GroupBy(h => (h.Station, h.Printer))
            .Select(g => (g.Key.Station, g.Key.Printer, (IReadOnlyList<KitchenTicketLine>)g.Select(h => h.Line).ToList()));
    }

    /// <summary>Mutfak fişi modeli (ana / yama ortak — kimin istasyonda olduğu üstte).</summary>
    internal static KitchenTicketModel KitchenModelFor(
        KitchenTicketEvent ticket, string station, IEnumerable<KitchenTicketLine> lines) =>
        new KitchenTicketModel
        {
            Station = station,
            TableName = ticket.TableName,
            TicketNote = ticket.Kind == KitchenTicketKind.New ? ticket.OrderNote : null,
            OrderType = ticket.TableName is null ? OrderTypeName(ticket.OrderType) : null,
            GuestCount = ticket.TableName is not null && ticket.GuestCount > 0 ? ticket.GuestCount : null,
            CustomerName = ticket.TableName is null ? ticket.CustomerName : null,
            Channel = ticket.TableName is null ? ChannelLabel(ticket.OrderType, ticket.ChannelName) : null,
            CheckNo = ticket.OrderNo.ToString(),
            WaiterName = ticket.WaiterName,
            CreatedAt = ticket.CreatedAt,
            IsReprint = ticket.IsReprint,
            Items = lines.Select(l => new KitchenItem
            {
                Name = l.PortionName is { Length: > 0 } portion
                    ? string.Concat(l.ProductName, "", portion, ")")
                    : l.ProductName,
                Quantity = l.Quantity,
                Modifiers = l.ModifierDetails is { Count: > 0 } details
                    ? details.Select(m => (m.Quantity > 1m ? $"{m.Quantity}" : "") + (m.Kind switch
                    {
                        ModifierKind.Extra => "" + m.Name,
                        ModifierKind.Remove => "" + m.Name,
                        _ => m.Name,
                    })).ToList()
                    : l.Modifiers,
                Note = l.Note,
                IsVoid = ticket.Kind == KitchenTicketKind.Void,
                VoidReason = l.VoidReason,
                IsComplimentary = l.IsComplimentary,
            }).ToList(),
        };

    /// <summary>
    /// Önizleme: işi formdaki ayarlarla ÜRETİR ama yazıcıya bastırmaz — "kaydet, sonra
    /// önizle" adımını kaldırır.
    /// </summary>
    public async System.Threading.Tasks.Task<BillPreviewDto> PreviewBillAsync(
        BillPreviewRequest request, System.Threading.CancellationToken ct)
    {
        // Önizleme gerçek baskıyla aynı doğrulamadan geçer.
        PrintingSettingsMapper.ValidateReceipt(PrintingSettingsMapper.NormalizeReceipt(request.Receipt));

        // Preview uses the real restaurant settings and loyalty state, so only the receipt form
        // values differ from a live bill.
        var restaurant = await GetRestaurantAsync(ct);
        var (loyalty, loyaltyCloudUrl) = LoyaltyCloud();
        // The sample bill is stamped with the current time, so each preview shows a fresh
        // timestamp.
        var source = BillReceiptFactory.Sample(restaurant, request.ShowVat, DateTimeOffset.Now);
        // The receipt form is normalised again here because the validation call above does not
        // keep its normalised result.
        var bill = BillReceiptFactory.Apply(source,
            PrintingSettingsMapper.NormalizeReceipt(request.Receipt), loyalty, loyaltyCloudUrl);
        // The profile is built from the form values, not from a configured printer, so any paper
        // width or code page can be previewed before saving.
        var profile = new PrinterProfile
        {
            PaperWidth = request.PaperWidth, CharsPerLine = request.CharsPerLine,
            CodePage = request.CodePage, SupportsRaster = request.SupportsImages,
        };
        // Uses the same Apply and template as PrintReceiptAsync, so the preview's layout follows
        // the same steps as a real bill.
        var doc = BillReceiptTemplate.Build(bill);
        // The document goes through the ESC/POS renderer and is then turned back into text at the
        // profile width, so the preview reflects what the printer would receive.
        return new BillPreviewDto(EscPosPreview.Render(EscPosRenderer.Render(doc, profile), profile.Width, profile.CodePage, true), profile.Width);
    }

    /// <summary>
    /// The watermark depends on the order's trial flag or the licence, and the null title keeps the
    /// template's default heading.
    /// </summary>
    public System.Threading.Tasks.Task PrintBillAsync(OrderDto order, System.Threading.CancellationToken ct) =>
        PrintReceiptAsync(order, Watermark(order.IsTrialSale), null, ct);

    /// <summary>
    /// Hesap fişi; bekleyen kapora tutarı (<paramref name="pendingDeposit"/>) fişe aktarılır.
    /// </summary>
    public System.Threading.Tasks.Task PrintBillAsync(OrderDto order,
        decimal pendingDeposit, System.Threading.CancellationToken ct) =>
        PrintReceiptAsync(order, Watermark(order.IsTrialSale), null, ct, pendingDeposit);

    /// <summary>
    /// Forces the trial watermark whatever the licence says, and passes an explicit title in place
    /// of the null used by the bill overloads.
    /// </summary>
    public System.Threading.Tasks.Task PrintTrialReceiptAsync(OrderDto order, System.Threading.CancellationToken ct) =>
        PrintReceiptAsync(order, Watermark(true), "", ct);

    /// <summary>
    /// Filigransız iç bilgi fişi.
    /// </summary>
    public System.Threading.Tasks.Task PrintInformationSlipAsync(OrderDto order, System.Threading.CancellationToken ct) =>
        PrintReceiptAsync(order, null, "", ct);

    /// <summary>
    /// Shared receipt path for bills, trial receipts and information slips; the four public methods
    /// differ only in watermark, title and pending deposit.
    /// </summary>
    private async System.Threading.Tasks.Task PrintReceiptAsync(OrderDto order, string? watermark,
        string? title, System.Threading.CancellationToken ct, decimal pendingDeposit = 0m)
    {
        if (!_host.IsStarted) return;
        // All receipt variants go to the router's receipt printer, not to a station printer.
        var printer = _host.Service.Router.ReceiptPrinter;
        if (!IsPrinterAvailable(printer, "Hesap")) return;
        var restaurant = await GetRestaurantAsync(ct);
        var (loyalty, loyaltyCloudUrl) = LoyaltyCloud();
        // FromOrder builds the base bill with the pending deposit, and Apply then adds the current
        // receipt settings and the loyalty cloud values.
        var bill = BillReceiptFactory.Apply(
            BillReceiptFactory.FromOrder(order, restaurant, _host.Settings, DateTimeOffset.Now,
                watermark, title, pendingDeposit),
            _host.Settings.Receipt, loyalty, loyaltyCloudUrl);
        await PrintAsync(printer, BillReceiptTemplate.Build(bill), ct);
    }

    /// <summary>
    /// Ön sipariş biletini istasyonlara göre böler ve her istasyonun yazıcısına basar.
    /// Hazırlık biletlerinde sesli uyarı çıkarılır.
    /// </summary>
    public async System.Threading.Tasks.Task PrintPreOrderTicketAsync(PreOrderTicket t, System.Threading.CancellationToken ct)
    {
        // Empty pre-orders print nothing, as with kitchen tickets.
        if (!_host.IsStarted || t.Lines.Count == 0) return;
        var router = _host.Service.Router;
        // The reservation time is shown in the server's local time zone, in the current culture's
        // default format.
        var time = t.ReservedFor.ToLocalTime().ToString();
        var header = $"{time}{t.CustomerName}{t.PartySize}"
            + (t.SetMenuName is null ? string.Empty : t.SetMenuName);

        // Lines without a station go to the router's default station (ResolveStation with null),
        // grouped without regard to letter case.
        var groups = t.Lines.GroupBy(
            l => string.IsNullOrWhiteSpace(l.Station) ? router.ResolveStation(null) : l.Station,
            StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            // Same fallback as kitchen tickets: a station with no mapped printer prints on the
            // receipt printer.
            var printer = router.ResolvePrinterForStation(group.Key) ?? router.ReceiptPrinter;
            if (!IsPrinterAvailable(printer, $"{group.Key})")) continue;

            // The header is merged into the ticket note so it prints inside the normal kitchen
            // ticket layout; the slot number, when present, is shown as the course.
            var model = new KitchenTicketModel
            {
                Station = group.Key,
                TableName = t.TableName,
                OrderType = t.TableName is null ? (t.IsPrep ? "" : "") : null,
                CreatedAt = DateTimeOffset.Now,
                TicketNote = t.Note is { Length: > 0 } note ? string.Concat(header, "", note) : header,
                Items = group.Select(l => new KitchenItem
                {
                    Name = l.Name,
                    Quantity = l.Quantity,
                    Modifiers = l.Modifiers,
                    Note = l.Note,
                    Course = l.SlotNo is { } slot ? $"{slot}" : "",
                }).ToList(),
            };
            // The built document is changed in place below, so the insert positions depend on this
            // fresh element list.
            var doc = KitchenTicketTemplate.Build(model);

            // Prep tickets use a single banner; other tickets pick their banner by Kind, and each
            // non-prep banner includes the reservation time.
            var banner = t.IsPrep
                ? ""
                : t.Kind switch
                {
                    PreOrderTicketKind.Revised => "" + time,
                    PreOrderTicketKind.Cancelled => "" + time,
                    PreOrderTicketKind.Postponed => "" + time,
                    _ => "" + time,
                };
            // Inserted at index 0 so the banner comes before everything the template produced; the
            // last argument is set to the opposite of IsPrep.
            doc.Elements.Insert(0, new TextElement(banner, Galvotec.Pos.Printing.Text.TextAlign.Center, true,
                TextSize.DoubleHeight, false, !t.IsPrep));
            // The notice goes to index 1, directly under the banner, and only on non-prep tickets.
            if (!t.IsPrep && t.Notice is { Length: > 0 } notice)
                doc.Elements.Insert(1, new TextElement(notice, Galvotec.Pos.Printing.Text.TextAlign.Center, true,
                    TextSize.Normal, false, false));
            // Every BeepElement the template added is removed for prep tickets, so those print
            // without the sound element.
            if (t.IsPrep)
                doc.Elements.RemoveAll(e => e is BeepElement);

            // Awaited one station at a time; a failure on one printer is logged by the wrapper and
            // the loop continues.
            await PrintAsync(printer, doc, ct);
        }
    }

    public async System.Threading.Tasks.Task PrintLoyaltyTopUpReceiptAsync(
        LoyaltyTopUpReceiptModel model, System.Threading.CancellationToken ct)
    {
        if (!_host.IsStarted) return;
        var printer = _host.Service.Router.ReceiptPrinter;
        // Top-up receipts use the receipt printer and follow the same silent skip when it is
        // undefined.
        if (!IsPrinterAvailable(printer, "")) return;
        await PrintAsync(printer, LoyaltyTopUpReceiptTemplate.Build(model), ct);
    }

    public async System.Threading.Tasks.Task<PrintJob?> PrintTestAsync(string printerName, System.Threading.CancellationToken ct)
    {
        // Unlike the event-driven paths, a manual test reports a stopped host as an error instead
        // of returning quietly.
        if (!_host.IsStarted) throw new DomainException(ErrorCodes.PrintingConfigInvalid, "Yazdırma servisi başlatılamadı.");
        // The printer is looked up by case-insensitive name among the configured printers; an
        // unknown name throws NotFoundException.
        var definition = _host.Settings.Printers.FirstOrDefault(p => p.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotFoundException("Yazıcı", printerName);

        // Label printers are handed to the cup label service, which prints its own test.
        if (_cupLabels is not null && await _cupLabels.IsLabelPrinterAsync(definition, ct))
            return await _cupLabels.PrintTestForPrinterAsync(definition.Name, ct);

        var doc = new PrintDocument("")
            .Center("TEST", true, TextSize.Double)
            .Center("Galvotec POS")
            .Separator('-')
            .Columns("Yazıcı", printerName)
            .Columns("Tarih", Fmt.DateTime(DateTimeOffset.Now))
            .Text("Formlar ve dil ayarı örnek fişte doğrulanıyor.")
            .Text("Form kodları ve Enter/Esc tuşları test baskısında doğrulanıyor.");
        // The standard test sheet is appended after the header, followed by a separator and a cut.
        PrinterTestSheet.AppendTo(doc).Separator('-').Cut();
        // Calls the service directly, bypassing the logging wrapper, so queue errors reach the
        // caller and the queued job is returned.
        return await _host.Service.PrintAsync(printerName, doc, ct);
    }

    /// <summary>
    /// Türkçe karakter deneme fişi — dil/kod sayfası ayarı gerçek yazıcı çıktısı üzerinde
    /// görülebilir.
    /// </summary>
    public async System.Threading.Tasks.Task<PrintJob?> PrintTurkishLetterTestAsync(
        string printerName, System.Threading.CancellationToken ct)
    {
        if (!_host.IsStarted)
            throw new DomainException(ErrorCodes.PrintingConfigInvalid, "Yazdırma servisi başlatılamadı.");

        var definition = _host.Settings.Printers.FirstOrDefault(p =>
                p.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotFoundException("Yazıcı", printerName);

        // A label printer is rejected with a domain error because it has no letter-test sheet.
        if (_cupLabels is not null &&
            await _cupLabels.IsLabelPrinterAsync(definition, ct))
            throw new DomainException(ErrorCodes.PrintingConfigInvalid, DomainMessages.Get("E.52.3"));

        // The configured name (definition.Name) is used, not the caller's spelling, so differences
        // in letter case do not reach the queue.
        return await _host.Service.PrintAsync(definition.Name,
            TurkishLetterTrialSheet.Build(definition.Name), ct);
    }

    private async System.Threading.Tasks.Task PrintAsync(string printer, PrintDocument doc, System.Threading.CancellationToken ct)
    {
        // Cancellation is rethrown so callers can stop; any other failure is only logged, so
        // printing never fails the business operation.
        try { await _host.Service.PrintAsync(printer, doc, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Yazdırma kritik iş akışını bozmasın — hata loglanır, işlem sürer.
            _logger.LogWarning(ex, "Fiş kuyruğa alınamadı (printer={Printer}, title={Title})", printer, doc.Title);
        }
    }

    /// <summary>Router bir yazıcı adı döndürüyor ama Ayarlar → Yazıcılar'da (Settings
    /// Printers) tanımlı değilse basılmaz; başlık ve yazıcı loglanır.</summary>
    private bool IsPrinterAvailable(string? printer, string titleForLog)
    {
        // A printer counts as available only when the router gave a name and a configured printer
        // has that name, ignoring letter case.
        if (printer is not null &&
            _host.Settings.Printers.Any(p => p.Name.Equals(printer, StringComparison.OrdinalIgnoreCase)))
            return true;
        // A null printer is logged with a placeholder, so unmapped routes still leave a trace.
        _logger.LogWarning("Yazıcı tanımlı değil, basılmadı: {Title} → {Printer}",
            titleForLog, printer ?? "(belirsiz)");
        return false;
    }

    private async Task<RestaurantSettings> GetRestaurantAsync(CancellationToken ct)
    {
        // The scope, and the context it provides, is disposed once the settings read completes.
        using var scope = _scopes.CreateScope();
        return await _settings.GetAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct);
    }

    /// <summary>Mali Z rapor numarasının sonundaki rakamları sayıya çevirir; yoksa null.</summary>
    private static int? FormatFiscalZNo(string? value)
    {
        // Blank or null input gives no Z number, and the field stays empty on the report.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Keeps only the trailing run of ASCII digits: "Z-00123" gives "00123", and "Z12A" gives
        // no digits.
        var digits = new string(value.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        // "00123" parses to 123. No digits, or a run too large for int, fails TryParse and returns
        // null.
        return int.TryParse(digits, out var no) ? no : null;
    }

    /// <summary>
    /// Used for the kitchen ticket's order type, which is only set when there is no table; the
    /// discard arm covers every other value.
    /// </summary>
    public static string OrderTypeName(OrderType type) => type switch
    {
        OrderType.TakeAway => "",
        OrderType.Delivery => "",
        OrderType.Channel => "",
        _ => "",
    };

    /// <summary>
    /// Any payment type without its own arm falls back to the enum member's name, so new types
    /// still print something readable.
    /// </summary>
    public static string PaymentTypeName(PaymentType type) => type switch
    {
        PaymentType.Cash => "",
        PaymentType.CreditCard => "",
        PaymentType.MealCard => "",
        PaymentType.ChannelPayment => "",
        PaymentType.OnAccount => "",
        PaymentType.AppBalance => "",
        _ => type.ToString(),
    };

    /// <summary>
    /// Trims the channel name and treats a blank name as missing; for example "  X  " becomes "X".
    /// </summary>
    internal static string? ChannelLabel(OrderType type, string? channelName)
    {
        var name = string.IsNullOrWhiteSpace(channelName) ? null : channelName.Trim();
        // Dine-in never shows a channel, delivery falls back to a fixed label when no name is
        // given, and other types show the name or null.
        return type switch
        {
            OrderType.Delivery => name ?? "",
            OrderType.DineIn => null,
            _ => name,
        };
    }
}
