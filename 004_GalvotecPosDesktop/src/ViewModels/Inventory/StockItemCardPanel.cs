/*
 * Drives the card panel for one stock item. ShowAsync loads the card through the shared
 * InventoryContext, merges its movements and cost changes into a newest-first row list and
 * notifies the computed summary properties. Begin prepares one of four actions (in, out, adjust,
 * cost) with reset inputs and a new idempotency token, and Action drives the
 * IsIn/IsOut/IsAdjust/IsCost flags the form binds to. The matching Save command checks the inputs
 * and calls the API inside _c.Run. It then calls the owner's refresh callback and reports through
 * Info or Fail. A shared _version counter lets only the newest load write, and Clear bumps it so a
 * load still in flight cannot refill an emptied card.
 */
using System.Collections.Concurrent;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Stok ekranının kart panelini işleten tıklama-bilinçli durum o...
/// </summary>
public sealed partial class StockItemCardPanel : ObservableObject
{
    /// <summary>
    /// Supplies the page context, access rights, catalog and the Run wrapper; every API call here
    /// goes through Run, and a false result means the caller stops without a success message.
    /// </summary>
    private readonly InventoryContext _c;
    /// <summary>
    /// Called with the item id inside the same Run after each successful save.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task> _refresh;

    // Aynı oturumda aynı satırda denenen kaydın kimliği.
    private IdempotencyToken? _token;

    /// <summary>
    /// Incremented by every LoadAsync and by Clear; a load writes its result only if the value it
    /// captured is still current.
    /// </summary>
    private int _version;

    [ObservableProperty]
    private StockItemCardDto? _card;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _messageIsError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIn), nameof(IsOut),
        nameof(IsAdjust), nameof(IsCost), nameof(ShowWarehouse))]
    private StockCardAction _action;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiffText))]
    private WarehouseDto? _warehouse;

    [ObservableProperty]
    private DocLineEdit? _line;

    [ObservableProperty]
    private string? _supplierText;

    /// <summary>
    /// Tek seçim seçeneği: &quot;Gidiş&quot; derken numara ve a...
    /// </summary>
    public IReadOnlyList<Choice<WasteReason>> WasteReasons { get; } =
        Enum.GetValues<WasteReason>()
            .Select(r => new Choice<WasteReason>(r, StockTexts.Of(r)))
            .ToList();

    /// <summary>
    /// Begin sets this to the first entry of WasteReasons before the out form opens.
    /// </summary>
    [ObservableProperty]
    private Choice<WasteReason> _wasteReason = null!;

    [ObservableProperty]
    private string? _note;

    /// <summary>Kartta listelenen hareketler, yeniden eskiye.</summary>
    [ObservableProperty]
    private IReadOnlyList<StockCardRow> _rows = Array.Empty<StockCardRow>();

    /// <summary>
    /// Free text parsed with Money.TryParse both for DiffText and for SaveAdjustAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiffText))]
    private string _counted = string.Empty;

    [ObservableProperty]
    private string _newCost = string.Empty;

    /// <summary>
    /// Son yükleme işlemi.
    /// </summary>
    public Task LoadTask { get; private set; } = Task.CompletedTask;

    public StockItemCardPanel(InventoryContext c,
        Func<Guid, CancellationToken, Task> refresh)
    {
        _c = c;
        _refresh = refresh;
    }

    private PageContext Ctx => _c.Ctx;
    private StockAccess Access => _c.Access();

    public StockCatalog Catalog => _c.Catalog;

    public bool IsIn => Action == StockCardAction.In;
    public bool IsOut => Action == StockCardAction.Out;
    public bool IsAdjust => Action == StockCardAction.Adjust;
    public bool IsCost => Action == StockCardAction.Cost;

    public string NameText => Card?.Item.Name ?? string.Empty;

    /// <summary>
    /// Shows a dash instead of zero while no card is loaded.
    /// </summary>
    public string QuantityText => Card is { } c
        ? StockUnits.FormatQuantity(c.Item.OnHand, c.Item.Unit) : "—";

    public string CostText => Card is { } c
        ? StockUnits.FormatUnitCost(c.Item.AverageCost, c.Item.Unit) : "—";

    /// <summary>&quot;Maliyet henüz bilinmiyor&quot; işareti.</summary>
    public bool CostMissing => Card is { } c && c.Item.AverageCost == 0m;

    /// <summary>Birden çok ambarda tutulan ürünün ambarlara göre dağılı...</summary>
    public string WarehousesText => Card is { Warehouses.Count: > 1 } c
        ? string.Join(" · ", c.Warehouses.Select(w =>
            w.WarehouseName + " " + StockUnits.FormatQuantity(w.Quantity)))
        : string.Empty;

    /// <summary>
    /// False while no card is loaded, so an empty-history state shows only for a loaded card that
    /// has no rows.
    /// </summary>
    public bool HasNoRows => Card is not null && Rows.Count == 0;
    /// <summary>
    /// Read from Access on every get; RaiseSummary notifies it after each load so the view picks up
    /// current rights.
    /// </summary>
    public bool CanCorrectCost => Access.CanEditDefinitions;

    /// <summary>Ambar birden fazlaysa ambar seçtirilir.</summary>
    public bool ShowWarehouse => Action
        is StockCardAction.In or StockCardAction.Out or StockCardAction.Adjust
        && Catalog.Warehouses.Count > 1;

    /// <summary>
    /// Stock of the selected warehouse from the card's per-warehouse list; 0 when there is no card,
    /// no selection, or the item has no entry for that warehouse.
    /// </summary>
    private decimal WarehouseBalance => Card?.Warehouses
        .FirstOrDefault(w => w.WarehouseId == Warehouse?.Id)?.Quantity ?? 0m;

    /// <summary>&quot;Fark: +2&quot; ya da &quot;Fark: −1,5&quot;: s...</summary>
    public string? DiffText
    {
        get
        {
            if (Card is not { } c) return null;
            // No difference is shown for an empty, unparseable or negative count.
            if (!Money.TryParse(Counted, out var n) || n < 0m) return null;
            // With a balance of 3, a count of 5 gives d = 2 and a plus sign; a count of 2 against
            // 3.5 gives d = -1.5, shown as a minus sign (U+2212) before the absolute value
            // formatted by StockUnits.FormatQuantity.
            var d = n - WarehouseBalance;
            return "Fark: " + (d >= 0 ? "+" : "\u2212")
                + StockUnits.FormatQuantity(Math.Abs(d), c.Item.Unit);
        }
    }

    /// <summary>
    /// Yeni bir ürüne geçince yansıt: ekran hemen sıfırlansın, kart a...
    /// </summary>
    public Task ShowAsync(Guid id)
    {
        // Closes any open form right away, before the new card arrives; LoadTask keeps the latest
        // load so callers can await it.
        Action = StockCardAction.None;
        return LoadTask = LoadAsync(id);
    }

    /// <summary>Kartı boşaltır: yansıtılan hata da gider.</summary>
    public void Clear()
    {
        // Invalidates any pending LoadAsync so its response fails the version check and is
        // dropped.
        Interlocked.Increment(ref _version);
        Card = null;
        Rows = Array.Empty<StockCardRow>();
        Action = StockCardAction.None;
        Message = null;
        RaiseSummary();
    }

    // Yalnız son açılışın yanıtı yazılır: eskiyen yanıtlar sayaçla elenir.
    private async Task LoadAsync(Guid id)
    {
        // Captured before the await and compared after it, so of two quick loads only the later
        // one writes.
        int version = Interlocked.Increment(ref _version);

        StockItemCardDto? card = null;
        bool ok = await _c.Run(async ct =>
        {
            card = await Ctx.Api.GetStockItemCardAsync(id, ct);
        });

        // On failure, a missing card or a newer load or Clear, the panel keeps whatever it shows
        // now.
        if (!ok || card is null || version != Volatile.Read(ref _version))
        {
            return;
        }

        // Aynı ürün yeniden yüklenince ileti kalır, başka ürüne geçince silinir.
        if (Card?.Item.Id != id) Message = null;

        Card = card;
        // Cost changes need the item's unit to build their rows; both sources are merged and
        // ordered by At, newest first.
        Rows = card.Movements.Select(StockCardRow.Of)
            .Concat(card.CostChanges.Select(x => StockCardRow.Of(x, card.Item.Unit)))
            .OrderByDescending(r => r.At)
            .ToList();
        // Card and Rows are set before this, so HasNoRows and the texts are read with the new
        // values.
        RaiseSummary();
    }

    /// <summary>
    /// These computed properties are not generated by the toolkit, so their changes are raised by
    /// hand after a load or Clear.
    /// </summary>
    private void RaiseSummary()
    {
        foreach (var p in new[]
        {
            nameof(NameText), nameof(QuantityText), nameof(CostText),
            nameof(CostMissing), nameof(WarehousesText), nameof(HasNoRows),
            nameof(CanCorrectCost), nameof(DiffText),
        })
        {
            OnPropertyChanged(p);
        }
    }

    private void Info(string text)
    {
        // The flag is set before the text, so a listener reacting to the Message change already
        // sees the matching flag.
        MessageIsError = false;
        Message = text;
    }

    private void Fail(string text)
    {
        MessageIsError = true;
        Message = text;
    }

    /// <summary>
    /// Ürünün varsayılan ambarı (yoksa varsayılan ambar, o da yoksa ...
    /// </summary>
    private WarehouseDto? DefaultWarehouse(StockItemDto item)
        => Catalog.Warehouses.FirstOrDefault(w => w.Id == item.DefaultWarehouseId)
           ?? Catalog.Warehouses.FirstOrDefault(w => w.IsDefault)
           ?? Catalog.Warehouses.FirstOrDefault();

    /// <summary>
    /// The first delegate does nothing and the second always reports the given document type;
    /// purchase lines start from the last purchase price.
    /// </summary>
    private DocLineEdit NewLine(StockItemDto item, StockDocumentType type)
    {
        var line = new DocLineEdit(() => { }, () => type)
        {
            Item = item,
        };
        // Gelişte fiyat son geliş fiyatından başlar.
        if (type == StockDocumentType.Purchase) line.UseLastPrice();
        return line;
    }

    /// <summary>
    /// İşlemi kurar: her seferinde yeni bir kayıt kimliği alınır.
    /// </summary>
    private void Begin(StockCardAction action)
    {
        // Without a loaded card no action can start.
        if (Card is not { } c) return;
        // Checked before any field is touched, so a refused attempt leaves the current form as it
        // was.
        if (!Access.CanPostDocuments)
        {
            Fail("Bu işlem için yetkiniz yok ya da lisans kısıtlı.");
            return;
        }

        Message = null;
        Warehouse = DefaultWarehouse(c.Item);
        SupplierText = null;
        Note = null;
        // Inputs are cleared so values from an earlier action do not carry over into the new form.
        Counted = NewCost = string.Empty;
        WasteReason = WasteReasons[0];
        // Only in and out use a document line; adjust and cost work from Counted and NewCost, so
        // Line is null for them.
        Line = action switch
        {
            StockCardAction.In => NewLine(c.Item, StockDocumentType.Purchase),
            StockCardAction.Out => NewLine(c.Item, StockDocumentType.Waste),
            _ => null,
        };
        // Geliş KDV'siz başlar.
        if (Line is not null && action == StockCardAction.In) Line.Vat = "0";
        // Düzeltmede bilinen geliş fiyatı başlangıç sayılır: yazıp gör...
        if (action == StockCardAction.Cost && c.Item.AverageCost > 0m)
        {
            // The format keeps up to four decimals and drops trailing zeros, so 12.50 prints with
            // one decimal digit and 12.00 with none.
            NewCost = c.Item.AverageCost.ToString(
                "0.####", Money.Turkish);
        }

        // Each opened form gets its own token; repeated saves from the same form send this one,
        // and only Begin issues a new one.
        _token = IdempotencyToken.New();
        // Set last so the form appears only after its fields are prepared.
        Action = action;
    }

    [RelayCommand]
    private void ShowIn() => Begin(StockCardAction.In);

    [RelayCommand]
    private void ShowOut() => Begin(StockCardAction.Out);

    [RelayCommand]
    private void ShowAdjust() => Begin(StockCardAction.Adjust);

    [RelayCommand]
    private void ShowCost() => Begin(StockCardAction.Cost);

    /// <summary>
    /// Only hides the form; fields and token stay until the next Begin resets them.
    /// </summary>
    [RelayCommand]
    private void CancelAction() => Action = StockCardAction.None;

    [RelayCommand]
    private async Task SaveInAsync()
    {
        // Returns without a message when no card is loaded or the in form is not open.
        if (Card is not { } c || Line is not { } line) return;
        if (Warehouse is not { } wh)
        {
            Fail("Depo seçin.");
            return;
        }
        if (line.QuantityValue is not { } quantity || quantity <= 0m)
        {
            Fail("Geçerli bir miktar girin.");
            return;
        }
        // A price of zero is accepted here; only a missing or negative price is refused.
        if (line.UnitPriceValue is not { } price || price < 0m)
        {
            Fail("Geliş fiyatı eksik: fiyatı yazıp yeniden Kaydet'e basın.");
            return;
        }

        // Falls back to a new token if none was issued.
        var token = _token ??= IdempotencyToken.New();
        var lines = new List<StockDocumentLineRequest> { line.ToRequest(true, false) };

        StockDocumentDto? doc = null;
        bool ok = await _c.Run(async ct =>
        {
            // Resolved inside Run before the purchase is sent, so a failure here stops the save
            // under the same wrapper.
            var (supplierId, supplierName) =
                await StockSupplierPicker.ResolveAsync(
                    Ctx, Access, Catalog, SupplierText, ct);

            doc = await IdempotentRetry.RunAsync(
                token,
                t => Ctx.Api.CreatePurchaseAsync(new PurchaseRequest
                {
                    WarehouseId = wh.Id,
                    SupplierId = supplierId,
                    SupplierName = supplierName,
                    InvoiceDate = DateOnly.FromDateTime(DateTime.Today),
                    Lines = lines,
                }, t, ct),
                ct: ct);

            // Refreshes only after the document call returned.
            await _refresh(c.Item.Id, ct);
        });

        if (!ok || doc is null) return;

        Info($"Geliş kaydedildi: {doc.Code}");
    }

    [RelayCommand]
    private async Task SaveOutAsync()
    {
        if (Card is not { } c || Line is not { } line) return;
        if (Warehouse is not { } wh)
        {
            Fail("Depo seçin.");
            return;
        }
        if (line.QuantityValue is not { } quantity || quantity <= 0m)
        {
            Fail("Geçerli bir miktar girin.");
            return;
        }

        var token = _token ??= IdempotencyToken.New();
        // Built before Run from the current inputs; a blank note is sent as null and any other
        // note is trimmed.
        var request = new WasteRequest
        {
            WarehouseId = wh.Id,
            Reason = WasteReason?.Value ?? Galvotec.Pos.Contracts.Inventory.WasteReason.Other,
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            Lines = new List<StockDocumentLineRequest> { line.ToRequest(false, false) },
        };

        StockDocumentDto? doc = null;
        bool ok = await _c.Run(async ct =>
        {
            doc = await IdempotentRetry.RunAsync(
                token, t => Ctx.Api.CreateWasteAsync(request, t, ct), ct: ct);
            await _refresh(c.Item.Id, ct);
        });

        if (!ok || doc is null) return;

        Info($"Gidiş kaydedildi: {doc.Code}");
    }

    [RelayCommand]
    private async Task SaveAdjustAsync()
    {
        if (Card is not { } c) return;
        if (Warehouse is not { } wh)
        {
            Fail("Depo seçin.");
            return;
        }
        // Zero is a valid count; only empty, unparseable or negative input is refused.
        if (!Money.TryParse(Counted, out var counted) || counted < 0m)
        {
            Fail("Geçerli bir miktar girin.");
            return;
        }
        // Aynı sayı zaten kayıtlı: boş düzeltme fiş üretmesin, ikinci ...
        if (counted == WarehouseBalance)
        {
            // With a balance of 4 and a count of 4, no request is sent.
            Info("Miktar zaten bu, değişiklik yapılmadı.");
            return;
        }

        var token = _token ??= IdempotencyToken.New();
        var request = new StockItemAdjustRequest
        {
            WarehouseId = wh.Id,
            CountedQuantity = counted,
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
        };

        StockDocumentDto? doc = null;
        // Ayar onay istemese de sunucu onay isterse yetkili onayı sorulur.
        bool ok = await _c.Run(async ct =>
        {
            // Shared by the direct and the approved path so both send the same request and token;
            // the direct path passes a null pin.
            Task<StockDocumentDto> Adjust(string? pin) => IdempotentRetry.RunAsync(
                token, t => Ctx.Api.AdjustStockItemAsync(
                    c.Item.Id, request, pin, t, ct), ct: ct);

            // Settings are fetched on each save.
            var settings = await Ctx.Api.GetSettingsAsync(ct);
            bool needsApproval = settings.StockAdjustNeedsApproval;
            if (!needsApproval)
            {
                // The server can still demand approval when the setting says no; that ApiException
                // switches to the approval path, and other exceptions go on to Run.
                try
                {
                    doc = await Adjust(null);
                }
                catch (ApiException ex) when (ex.IsApprovalRequired)
                {
                    needsApproval = true;
                }
            }

            if (needsApproval)
            {
                // Adjust is handed to the approval flow, so the call made after approval reuses
                // the same token and request.
                var approved = await Ctx.Approvals.RunAsync(
                    Galvotec.Pos.Contracts.Permission.StockManage,
                    $"Stok düzeltme: {c.Item.Name}",
                    Adjust);

                // If approval did not complete, the lambda ends without refreshing and doc stays
                // null, so no message is shown.
                if (!approved.Completed) return;
                doc = approved.Value;
            }

            await _refresh(c.Item.Id, ct);
        });

        if (!ok || doc is null) return;

        Info($"Düzeltme kaydedildi: {doc.Code}");
    }

    /// <summary>
    /// Yanlış olarak girilmiş geliş fiyatını düzeltir: yeni fiyat eski...
    /// </summary>
    [RelayCommand]
    private async Task SaveCostAsync()
    {
        if (Card is not { } c) return;
        // Yetki, düğmenin görünürlüğündeki denetimi yineler.
        if (!CanCorrectCost)
        {
            Fail("Bu işlem için yetkiniz yok ya da lisans kısıtlı.");
            return;
        }
        // Unlike a purchase price, a corrected cost must be strictly above zero.
        if (!Money.TryParse(NewCost, out decimal cost) || cost <= 0m)
        {
            Fail("Geliş fiyatı sıfırdan büyük olmalı: doğru fiyatı yazın.");
            return;
        }

        // This call uses no idempotency token, unlike the three document saves.
        bool ok = await _c.Run(async ct =>
        {
            await Ctx.Api.CorrectStockItemCostAsync(
                c.Item.Id, new StockItemCostRequest { UnitCost = cost }, ct);
            await _refresh(c.Item.Id, ct);
        });

        if (!ok) return;

        // Reports the new cost formatted with the item's unit.
        Info("Geliş fiyatı " + StockUnits.FormatUnitCost(cost, c.Item.Unit)
            + " oldu.");
    }
}
