using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Services.Api;
using System.Net;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Offline demo implementation of <see cref="IPosApi"/>: serves in-memory data so the cashier UI
/// can be used without a running server.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<ModifierGroupDto> SaveModifierGroupAsync(Guid? id, ModifierGroupRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageMenu);
            // A MaxSelect of 0 means no upper bound, so the min/max check only applies when a
            // maximum is set.
            if (r.MaxSelect != 0 && r.MinSelect > r.MaxSelect)
                throw ApiError("INVALID_SELECTION", "Minimum seçim maksimumdan büyük olamaz.", HttpStatusCode.BadRequest);
            // Modifiers without an id get a new one, and Remove modifiers always have a price
            // delta of 0 whatever the request sends.
            var g = new ModifierGroupDto(id ?? Guid.NewGuid(), r.Name.Trim(), r.MinSelect, r.MaxSelect, r.SortOrder,
                r.IsActive, r.Modifiers.Select(m => new ModifierDto(m.Id ?? Guid.NewGuid(), m.Name,
                    m.Kind, m.Kind == ModifierKind.Remove ? 0m : m.PriceDelta, m.SortOrder, m.IsActive)).ToList());
            _demoModifierGroups[g.Id] = g;
            Save();
            return g;
        });

    public Task<FloorDto> GetFloorAsync(CancellationToken ct = default) => Run(Snapshot);

    private TableDto TableView(DemoTable t)
    {
        // A table counts as in use only while its order is Open or HeldAtTable. A reservation
        // shows only when no such order exists, and a locked order shows as Closing.
        var current = _demoOrders.Values.FirstOrDefault(o => o.TableId == t.Id
            && o.Status is OrderStatus.Open or OrderStatus.Open);
        var status = current == null
            ? (t.ReservationJson != null ? TableStatus.Reserved : TableStatus.Empty)
            : current.IsLocked ? TableStatus.BillRequested : TableStatus.Occupied;
        var charge = current == null ? default : TimeCharge(current);
        return new TableDto(t.Id, t.AreaId, t.Name, t.Capacity, t.SortOrder, 0, 0,
            t.IsActive, status, current?.Id, current?.OrderNo, current == null ? null : charge.Total,
            current?.WaiterName, current?.OpenedAt, t.ReservationJson,
            current?.GuestCount);
    }

    public Task<AreaDto> SaveAreaAsync(Guid? id, AreaRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageFloor);
            var a = new AreaDto(id ?? Guid.NewGuid(), r.Name.Trim(), r.SortOrder, r.ServiceChargePercent,
                r.IsActive, Array.Empty<TableDto>());
            _demoAreas[a.Id] = a;
            return a;
        });

    public Task<TableDto> SaveTableAsync(Guid? id, TableRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageFloor);
            // An unknown id does not keep that id: a fresh Guid is made, so the returned table id
            // can differ from the one sent.
            var t = id is Guid g && _demoTables.TryGetValue(g, out var existing) ? existing : new DemoTable { Id = Guid.NewGuid() };
            t.AreaId = r.AreaId;
            t.Name = r.Name.Trim();
            t.Capacity = r.Capacity;
            t.SortOrder = r.SortOrder;
            t.IsActive = r.IsActive;
            _demoTables[t.Id] = t;
            return TableView(t);
        });

    public Task CancelReservationAsync(Guid tableId, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.OrderCreate);
            // Indexing throws KeyNotFoundException for an unknown table instead of returning an
            // API error.
            var t = _demoTables[tableId];
            if (t.ReservationJson == null)
                throw ApiError("NO_RESERVATION", "Bu masada aktif rezervasyon yok.", HttpStatusCode.UnprocessableEntity);
            t.ReservationJson = null;
            RelayTableChanged(tableId);
        });

    /// <summary>
    /// Adds the demo thermal printer only when no printer with that name exists, so calling this
    /// twice does not add it twice.
    /// </summary>
    public void EnableCupLabels(CustomerNamePrompt prompt = CustomerNamePrompt.Always)
    {
        // Make sure a thermal printer exists so the sample flow has a working target.
        if (_printing.Printers.All(p => p.Name != "Demo"))
            _printing = _printing with
            {
                Printers = _printing.Printers.Append(new PrinterDefinitionDto
                {
                    Name = "Demo", Transport = PrinterTransportKind.WindowsPrinter,
                    WindowsPrinterName = "Demo Etiket", Kind = PrinterKind.Label,
                }).ToList(),
            };
        // Label categories are taken from products whose names contain either keyword,
        // case-insensitively, with duplicates removed.
        var cats = _demoProducts.Values
            .Where(p => p.Name.Contains("Limonata", StringComparison.OrdinalIgnoreCase)
                     || p.Name.Contains("Kola", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.CategoryId).Distinct().ToList();
        _cupLabel = new CupLabelSettingsDto
        {
            PrinterName = "Demo",
            CategoryIds = cats,
            AskCustomerName = prompt,
            ShowLogo = false,
            FooterNote = "Afiyet olsun",
        };
    }

    /// <summary>The saved cup-label settings — for sample tools that need to predict which lines
    /// carry a cup label.</summary>
    public CupLabelSettingsDto CupLabelSettings => _cupLabel;

    public Task<CupLabelSettingsDto> GetCupLabelSettingsAsync(CancellationToken ct = default) => Run(() => _cupLabel);

    public Task<CupLabelSettingsDto> SaveCupLabelSettingsAsync(CupLabelSettingsDto settings, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ManageSettings);
        // Reload first, so the printer check below sees the current printer list.
        Reload();
        // The printer must exist only when labels are enabled; disabled settings may name any
        // printer or none.
        if (settings.Enabled && _printing.Printers.All(p =>
                !string.Equals(p.Name, settings.PrinterName, StringComparison.OrdinalIgnoreCase)))
            throw ApiError("VALIDATION_ERROR", $"cup label printer '{settings.PrinterName}' does not exist", HttpStatusCode.UnprocessableEntity);
        // Blank printer names and footer notes are stored as null, other values are trimmed.
        _cupLabel = settings with
        {
            PrinterName = string.IsNullOrWhiteSpace(settings.PrinterName) ? null : settings.PrinterName.Trim(),
            FooterNote = string.IsNullOrWhiteSpace(settings.FooterNote) ? null : settings.FooterNote.Trim(),
            Dpi = settings.Dpi >= 250 ? 300 : 203,
        };
        return _cupLabel;
    });

    public Task<PrintJobDto> TestCupLabelAsync(CupLabelTestRequest request, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ManageSettings);
        var s = request.Settings;
        // Checks the settings sent with the request, not the saved ones, so an unsaved
        // configuration can be tested.
        if (!s.Enabled)
            throw ApiError("VALIDATION_ERROR", "cup label printing disabled", HttpStatusCode.UnprocessableEntity);

        // The job is recorded as Printed immediately, with the same timestamp for every time
        // field.
        var job = new PrintJobDto(Guid.NewGuid(), ++_printSeq, s.PrinterName, "cup-label", PrintJobStatus.Printed,
            1, DateTimeOffset.Now, DateTimeOffset.Now, DateTimeOffset.Now, null);
        _printJobs.Add(job);
        Printed(s.PrinterName, "cup-label",
            $"{s.Language.ToString().ToUpperInvariant()} etiket önizleme");
        return job;
    });

    /// <summary>
    /// Needs setup when no thermal printer exists; labels are ready only when enabled and a thermal
    /// printer exists. The last value counts kitchen failures whose print job is still marked
    /// Failed.
    /// </summary>
    public Task<CupLabelRuntimeDto> GetCupLabelRuntimeAsync(CancellationToken ct = default) => Run(GetCupLabelRuntime);
#if false // written against another CupLabelRuntimeDto; GetCupLabelRuntime in DemoPosApi.Readers.cs builds the real record
    public Task<CupLabelRuntimeDto> GetCupLabelRuntimeAsync(CancellationToken ct = default) => Run(() => new CupLabelRuntimeDto(
        !_printing.Printers.Any(p => p.Kind == PrinterKind.Thermal),
        IsCupPrinter(_cupLabel.PrinterName),
        _cupLabel.Enabled && _printing.Printers.Any(p => p.Kind == PrinterKind.Thermal),
        _kitchenFailures.Count(id => _printJobs.Any(j => j.Id == id && j.Status == PrintJobStatus.Failed))));
#endif

    /// <summary>Number of upcoming customer-label calls that fail with a simulated printer error.</summary>
    public int FailCupLabelNameTimes { get; set; }

    public Task<OrderDto> SetCustomerLabelAsync(Guid orderId, string name, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.OrderCreate);
        // The simulated failure is used up before the order is looked up, so each call decrements
        // the counter once, whichever order id is passed.
        if (FailCupLabelNameTimes > 0)
        {
            FailCupLabelNameTimes--;
            throw ApiError("PRINT_FAILED", "Yazıcı hatası — sipariş kaydedildi, etiket yazdırılamadı (simülasyon).",
                HttpStatusCode.Conflict);
        }
        var o = FindOrder(orderId);
        EnsureOpen(o);
        SetCustomerLabel(orderId, name);
        Save(o, "set-customer-label");
        return OrderView(o);
    });

    public Task<CupLabelReprintResult> ReprintCupLabelsAsync(Guid orderId, Guid? lineId, string? approvalPin, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.OrderCreate, approvalPin);
        var order = FindOrder(orderId);
        // Only the saved settings decide this; when labels are disabled the call reports zero and
        // prints nothing.
        var s = _cupLabel;
        if (!s.Enabled)
            return new CupLabelReprintResult(0);
        // Each sent, non-cancelled labeled line counts its quantity rounded up, with at least one
        // label per line: quantities 2, 0.5 and 1.2 give 2 + 1 + 2 = 5 labels.
        var n = (int)order.Lines
            .Where(l => (lineId is null || l.Id == lineId) && l.SentAt is not null && l.Status != LineStatus.Voided)
            .Where(l => s.IsLabeled(l.Product.Id, l.Product.CategoryId))
            .Sum(l => Math.Max(1m, Math.Ceiling(l.Qty)));
        if (n > 0)
            Printed(s.PrinterName, $"{order.OrderNo} - yeniden {n} etiket", $"{s.Language.ToString().ToUpperInvariant()} {n} etiket (yeniden)");
        return new CupLabelReprintResult(n);
    });

    private void SetCustomerLabel(Guid orderId, string? name)
    {
        // Runs of spaces collapse to one and the ends are trimmed, so "  Ali   Veli " becomes "Ali
        // Veli". A blank name clears the label by storing null.
        var clean = string.IsNullOrWhiteSpace(name) ? null : string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The 30-character limit applies after cleaning, so extra spaces do not count toward it.
        if (clean is { Length: > 30 })
            throw ApiError("VALIDATION_ERROR", "Müşteri isteği en fazla 30 karakter olabilir.", HttpStatusCode.BadRequest);
        _cupLabelNames[orderId] = clean;
    }

    private string? CustomerLabel(Guid orderId) => _cupLabelNames.GetValueOrDefault(orderId);

    // ---- Customer display (demo) ------------------------------------------------------------

    /// <summary>Builds the customer display configuration from the uploaded demo media.</summary>
    private CustomerDisplayConfigDto DemoDisplayConfig() => new(
        NumberMedia(_demoDisplayMedia), _demoSlideIntervalSeconds, _settings.RestaurantName);

    public Task<CustomerDisplayConfigDto> GetCustomerDisplayAsync(CancellationToken ct = default)
        => Run(DemoDisplayConfig);

    public Task<CustomerDisplayConfigDto> SaveCustomerDisplayAsync(CustomerDisplayConfigRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageSettings);
            // Media ids missing from the requested order get int.MaxValue and sort after every
            // listed item, keeping their current relative order because OrderBy is stable; the
            // logo always sorts first at -1.
            var rank = r.Order.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
            var ordered = _demoDisplayMedia
                .OrderBy(m => m.Dto.Kind == CustomerDisplayMediaKind.Logo ? -1 : rank.GetValueOrDefault(m.Dto.Id, int.MaxValue))
                .ToList();
            _demoDisplayMedia.Clear();
            _demoDisplayMedia.AddRange(ordered);
            _demoSlideIntervalSeconds = Math.Clamp(r.ImageSeconds, 3, 120);
            return DemoDisplayConfig();
        });

    public async Task<CustomerDisplayConfigDto> UploadCustomerDisplayMediaAsync(
        CustomerDisplayMediaKind kind, Stream source, string fileName, CancellationToken ct = default)
    {
        // The stream is copied before Run so the read happens asynchronously and honours the
        // cancellation token; the checks inside then work on the buffered bytes.
        using var ms = new MemoryStream();
        await source.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        return await Run(() =>
        {
            Require(Permission.ManageSettings);
            // Size limits by kind: 50 MiB for a background video, 2 MiB for a logo, 5 MiB for any
            // other image.
            var limit = kind switch { CustomerDisplayMediaKind.Video => 50L << 20, CustomerDisplayMediaKind.Logo => 2L << 20, _ => 5L << 20 };
            if (bytes.Length > limit)
                throw ApiError("VALIDATION_ERROR", "Dosya boyutu sınırın üzerinde.", HttpStatusCode.BadRequest);
            // The kind is checked from the file's leading bytes, never from the file name or its
            // extension.
            var isPng = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50;
            var isJpeg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            var isMp4 = bytes.Length >= 12 && bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70;
            // Each kind accepts only its own formats: video only MP4, logo only PNG, image PNG or
            // JPEG. Any other pairing yields null and is rejected below.
            var contentType = kind switch
            {
                CustomerDisplayMediaKind.Video when isMp4 => "video/mp4",
                CustomerDisplayMediaKind.Logo when isPng => "image/png",
                CustomerDisplayMediaKind.Image when isPng => "image/png",
                CustomerDisplayMediaKind.Image when isJpeg => "image/jpeg",
                _ => null
            };
            if (contentType is null)
                throw ApiError("VALIDATION_ERROR", kind switch
                {
                    CustomerDisplayMediaKind.Video => "Arka plan videosu MP4 olmalı.",
                    CustomerDisplayMediaKind.Logo => "Logo PNG olmalı (şeffaf önerilir).",
                    _ => "Görsel JPEG/PNG olmalı."
                }, HttpStatusCode.BadRequest);
            // Only one logo is kept, so a new upload replaces the earlier one.
            if (kind == CustomerDisplayMediaKind.Logo)
                _demoDisplayMedia.RemoveAll(m => m.Dto.Kind == CustomerDisplayMediaKind.Logo);
            _demoDisplayMedia.Add((new CustomerDisplayMediaDto(Guid.NewGuid(), kind, Path.GetFileName(fileName),
                contentType, bytes.Length, 0), bytes));
            return DemoDisplayConfig();
        });
    }

    public Task DeleteCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ManageSettings);
        _demoDisplayMedia.RemoveAll(m => m.Dto.Id == id);
    });
}
