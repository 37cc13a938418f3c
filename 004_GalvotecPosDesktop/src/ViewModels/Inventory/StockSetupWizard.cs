/*
 * A two-step stock setup wizard view model. In the first step the user marks each menu product as
 * Resale, Recipe or Untracked. In the second step the user may enter opening counts for active
 * stock items whose on-hand quantity is zero. GoToAsync loads the menu and catalog through the
 * context's Run wrapper and then rebuilds either the product rows or the opening rows; Filter
 * flattens categories and products into the Rows list that the view shows. SaveCoreAsync validates
 * through BuildRequest, sends the entries in chunks, reloads the catalog and setup state, and
 * marks rows as saved. ApplyOpeningAsync posts the opening count with an idempotency token that
 * survives failed attempts, so a retry reuses it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Stok kurulum sihirbazı: önce menüdeki ürünlerin nasıl stoklandığı seçilir,
/// ardından açılış sayımı girilir.
/// </summary>
public sealed partial class StockSetupWizard : ObservableObject
{
    /// <summary>Kurulum isteği bu boyutta parçalar halinde gönderilir.</summary>
    private const int ChunkSize = 200;

    /// <summary>
    /// Shared inventory context that supplies the menu, the catalog, the page API and Run, whose
    /// boolean result tells whether the wrapped work succeeded.
    /// </summary>
    private readonly InventoryContext _c;
    private readonly List<SetupCategoryRow> _categories = new();
    /// <summary>
    /// Active catalog items keyed by name, case-insensitive in the current culture. Because TryAdd
    /// is used, the first item wins when two items share a name. IndexCatalog rebuilds it, and
    /// product rows read it through FindItem.
    /// </summary>
    private Dictionary<string, StockItemDto> _byName = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Token for the opening-count request. It is created on the first attempt and kept after a
    /// failure so the retry reuses it. It is cleared on success or when the opening rows are
    /// rebuilt.
    /// </summary>
    private IdempotencyToken? _openingToken;

    /// <summary>
    /// Changing the step also notifies the three step flags and the step title and hint, so the
    /// view switches panels together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProducts), nameof(IsOpening), nameof(IsDone), nameof(StepTitle), nameof(StepHint))]
    private WizardStep _step = WizardStep.Products;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private WarehouseDto? _warehouse;
    [ObservableProperty] private string _search = string.Empty;

    /// <summary>Malzeme adı önerileri: etkin stok kalemleri (ambalaj hariç) ve
    /// tarif şablonlarındaki malzemeler.</summary>
    [ObservableProperty] private IReadOnlyList<string> _ingredientNames = Array.Empty<string>();

    public StockSetupWizard(InventoryContext c) => _c = c;

    private PageContext Ctx => _c.Ctx;

    public IReadOnlyList<SetupCategoryRow> Categories => _categories;
    /// <summary>
    /// Computed on every access, so each count below walks all products again.
    /// </summary>
    public IEnumerable<SetupProductRow> Products => _categories.SelectMany(c => c.Products);
    public ObservableCollection<object> Rows { get; } = new();
    public ObservableCollection<SetupOpeningRow> OpeningRows { get; } = new();

    public bool IsProducts => Step == WizardStep.Products;
    public bool IsOpening => Step == WizardStep.Opening;
    public bool IsDone => Step == WizardStep.Done;

    /// <summary>Açılış sayımı deposu. Birden çok depo varsa kullanıcı seçer.</summary>
    public IEnumerable<WarehouseDto> Warehouses => _c.Catalog.Warehouses;
    public bool HasWarehouseChoice => _c.Catalog.Warehouses.Count > 1;

    public int Total => Products.Count();
    public int DoneCount => Products.Count(p => p.IsDone);
    /// <summary>
    /// Counts unsaved choices that would actually be sent. A Recipe row whose NeedsLines is set is
    /// left out.
    /// </summary>
    public int PendingCount => Products.Count(p => p.IsPending && (p.Choice != StockSetupChoice.Recipe || !p.NeedsLines));

    /// <summary>
    /// Example: 40 products with 10 done gives 25.
    /// </summary>
    public double ProgressPercent => Total == 0 ? 0 : 100.0 * DoneCount / Total;
    public string ProgressText => StockSetupTexts.Progress(Total, DoneCount);
    public string? PendingText => PendingCount <= 0 ? null : string.Format("{0} seçim kaydedilmeyi bekliyor.", PendingCount);

    /// <summary>
    /// True only on the products step, so an empty Rows list on another step never shows the empty
    /// text.
    /// </summary>
    public bool HasNoRows => IsProducts && Rows.Count == 0;
    public bool HasNoOpeningRows => IsOpening && OpeningRows.Count == 0;
    public string EmptyText => Total == 0
        ? "Önce menünüzü girin (Yönetim → Menü). Stok kurulumu menüdeki ürünlerden başlar."
        : "Aramanıza uyan ürün yok.";

    public string StepTitle => Step switch
    {
        WizardStep.Products => "1. adım: Ürünleriniz nasıl satılıyor?",
        WizardStep.Opening => "2. adım: Şu an elinizde kaç var?",
        _ => "Bitti",
    };

    public string StepHint => Step switch
    {
        WizardStep.Products => "Her ürün için bir seçenek seçin. Programın önerisi işaretli gelir: doğruysa dokunmayın, yanlışsa değiştirin. Yarıda bırakıp sonra sürdürebilirsiniz.",
        WizardStep.Opening => "Bildiğiniz miktarları yazın, bilmediklerinizi boş bırakın. Bu adımı atlayabilirsiniz; sonradan Stok → Sayım bölümünden de girilir.",
        _ => string.Empty,
    };

    private void Info(string text)
    {
        MessageIsError = false;
        Message = text;
    }

    private void Fail(string text)
    {
        MessageIsError = true;
        Message = text;
    }

    /// <summary>
    /// The counts and texts are computed properties with no backing fields, so they must be
    /// re-announced after any change. Each product row receives this method as a callback, so
    /// editing a row refreshes the totals.
    /// </summary>
    private void RaiseProgress()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(DoneCount));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(HasNoRows));
        OnPropertyChanged(nameof(EmptyText));
    }

    // ---- Gezinme --------------------------------------------------------

    [RelayCommand]
    public async Task OpenAsync()
    {
        // Clearing Search runs Filter over the old rows; GoToAsync then rebuilds them from fresh
        // data.
        Message = null;
        Search = string.Empty;
        IsOpen = true;
        await GoToAsync(WizardStep.Products);
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    internal Action<Guid>? OpenCardRequested { get; set; }

    /// <summary>
    /// Opens the card of the first catalog item linked to the row's product. If no item is linked,
    /// nothing happens. Rows reach this method through OpenCardHandler.
    /// </summary>
    internal void OpenCardOf(SetupProductRow row)
    {
        var item = _c.Catalog.Items.FirstOrDefault(i => i.LinkedProductId == row.Product.Id);
        if (item is not null)
        {
            OpenCardRequested?.Invoke(item.Id);
        }
    }

    [RelayCommand]
    private Task BackAsync() => GoToAsync(Step == WizardStep.Done ? WizardStep.Opening : WizardStep.Products);

    [RelayCommand]
    private Task SkipAsync() => GoToAsync(WizardStep.Done);

    /// <summary>Adım geçişi: menü ve katalog yüklenir, ardından adımın satırları kurulur.</summary>
    public async Task GoToAsync(WizardStep step)
    {
        Message = null;
        // Done needs no data, so the step switches without a load.
        if (step == WizardStep.Done)
        {
            Step = step;
            return;
        }
        // When the load fails, Run returns false and the step stays unchanged, but the counts and
        // flags below are still refreshed.
        var ok = await _c.Run(async ct =>
        {
            // The menu is fetched only when none is loaded yet, while the catalog is ensured on
            // every step change.
            if (_c.Menu.Current is null)
            {
                await _c.Menu.RefreshAsync(ct);
            }
            await _c.Catalog.EnsureAsync(ct, true);
            if (step == WizardStep.Products)
            {
                // Only the products step needs the saved setup state, which decides each row's
                // initial choice.
                var state = await Ctx.Api.GetStockSetupStateAsync(ct);
                BuildProducts(state);
            }
            else
            {
                BuildOpening();
            }
        });
        if (ok)
        {
            Step = step;
        }
        RaiseProgress();
        OnPropertyChanged(nameof(HasNoOpeningRows));
        OnPropertyChanged(nameof(HasWarehouseChoice));
    }

    // ---- 1. adım --------------------------------------------------------

    private void IndexCatalog()
    {
        // A new dictionary replaces the old one, so renamed or deactivated items stop matching.
        _byName = new Dictionary<string, StockItemDto>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var item in _c.Catalog.Items.Where(i => i.IsActive))
        {
            _byName.TryAdd(item.Name, item);
        }
        // Suggestions combine active non-Resale item names with template ingredient names. They
        // are de-duplicated case-insensitively and sorted; for example, "Süt" in the catalog and
        // "süt" in a template appear once, and the catalog spelling is kept because it comes
        // first.
        IngredientNames = _c.Catalog.Items
            .Where(i => i.IsActive && i.Kind != StockItemKind.Resale)
            .Select(i => i.Name)
            .Concat(StockSetupRules.Templates.SelectMany(t => t.Ingredients).Select(i => i.Name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCulture)
            .ToList();
    }

    private StockItemDto? FindItem(string name)
    {
        // A null name becomes empty and the name is trimmed; an unknown name returns null.
        _byName.TryGetValue((name ?? string.Empty).Trim(), out var found);
        return found;
    }

    /// <summary>
    /// The order of the checks decides conflicts: Resale wins over Recipe, and Recipe wins over
    /// Untracked. A product found in none of the lists gets None.
    /// </summary>
    private static StockSetupChoice ChoiceOf(Guid productId, StockSetupStateDto state)
    {
        if (state.ResaleProductIds.Contains(productId))
        {
            return StockSetupChoice.Resale;
        }
        if (state.RecipeProductIds.Contains(productId))
        {
            return StockSetupChoice.Recipe;
        }
        if (state.UntrackedProductIds.Contains(productId))
        {
            return StockSetupChoice.Untracked;
        }
        return StockSetupChoice.None;
    }

    private void BuildProducts(StockSetupStateDto state)
    {
        IndexCatalog();
        // Kaydedilmemiş (Belirsiz) satırlar, ürün değişmediyse girilen değerleriyle korunur.
        var previous = Products.ToDictionary(p => p.Product.Id);
        _categories.Clear();
        var menu = _c.Menu.Current;
        if (menu is not null)
        {
            // Maps each product id to the name of its first linked stock item; grouping keeps
            // several items linked to one product from colliding.
            var linked = _c.Catalog.Items
                .Where(i => i.LinkedProductId is not null)
                .GroupBy(i => i.LinkedProductId!.Value)
                .ToDictionary(g => g.Key, g => g.First().Name);
            foreach (var category in menu.Categories)
            {
                var rows = new List<SetupProductRow>();
                // Open-price products are never offered for setup.
                foreach (var product in menu.ProductsOf(category.Id).Where(p => !p.IsOpenPrice))
                {
                    var choice = ChoiceOf(product.Id, state);
                    // The old row object, with its typed pack size, price and lines, is kept only
                    // if it was never saved, the server still reports None, and the product
                    // compares equal. Otherwise a fresh row is built from the server state.
                    if (previous.TryGetValue(product.Id, out var kept)
                        && kept.SavedChoice == StockSetupChoice.None
                        && choice == StockSetupChoice.None
                        && kept.Product == product)
                    {
                        rows.Add(kept);
                    }
                    else
                    {
                        rows.Add(new SetupProductRow(product, category.Name, choice,
                            linked.GetValueOrDefault(product.Id), FindItem, () => IngredientNames, RaiseProgress)
                        {
                            OpenCardHandler = OpenCardOf,
                        });
                    }
                }
                // Categories with no eligible products are left out.
                if (rows.Count > 0)
                {
                    _categories.Add(new SetupCategoryRow(category.Name, rows));
                }
            }
        }
        OnPropertyChanged(nameof(Categories));
        Filter();
    }

    partial void OnSearchChanged(string value) => Filter();

    private void Filter()
    {
        // Both the search term and product names pass through MenuIndex.Fold and are compared
        // ordinally, so matching follows whatever normalization Fold applies.
        var term = MenuIndex.Fold(Search.Trim());
        Rows.Clear();
        foreach (var category in _categories)
        {
            // An empty term keeps each category's full list. A category header is added only when
            // at least one of its products matches, and it comes before its products.
            var products = term.Length == 0
                ? category.Products
                : category.Products.Where(p => MenuIndex.Fold(p.Name).Contains(term, StringComparison.Ordinal)).ToList();
            if (products.Count == 0)
            {
                continue;
            }
            Rows.Add(category);
            foreach (var product in products)
            {
                Rows.Add(product);
            }
        }
        RaiseProgress();
    }

    // ---- 2. adım --------------------------------------------------------

    private void BuildOpening()
    {
        OpeningRows.Clear();
        // Picks the default warehouse, otherwise the first one. With no warehouses the value is
        // null, and BuildOpeningRequest rejects the request.
        Warehouse = _c.Catalog.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _c.Catalog.Warehouses.FirstOrDefault();
        // Lists only active items with zero on hand: Resale items first, then by group, then by
        // name.
        foreach (var item in _c.Catalog.Items
            .Where(i => (i.OnHand == 0m) && i.IsActive)
            .OrderBy(i => i.Kind == StockItemKind.Resale ? 0 : 1).ThenBy(i => i.Group, StringComparer.CurrentCulture).ThenBy(i => i.Name, StringComparer.CurrentCulture))
        {
            OpeningRows.Add(new SetupOpeningRow(item));
        }
        // New rows mean a new document, so any earlier token is dropped.
        _openingToken = null;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // A result of 0 with no error means nothing was sent. When some products failed, the error
        // message set by SaveCoreAsync is kept instead of this note.
        if (await SaveCoreAsync() == 0 && !MessageIsError)
        {
            Info("Kaydedilecek yeni bir seçim yok.");
        }
    }

    [RelayCommand]
    public async Task SaveAndContinueAsync()
    {
        var count = await SaveCoreAsync();
        // Stays on step 1 after a validation or load failure, or when any product failed to save,
        // so the user sees the error.
        if (count < 0 || (count >= 0 && Message is not null && MessageIsError))
        {
            return;
        }
        // GoToAsync clears Message, so the save summary is kept here and shown again after
        // navigation. This happens only when something was saved.
        var summary = count > 0 ? Message : null;
        await GoToAsync(WizardStep.Opening);
        if (summary is not null)
        {
            Info(summary);
        }
    }

    internal SetupMenuRequest? BuildRequest(out string? error)
    {
        error = null;
        var items = new List<SetupMenuEntry>();
        // Only choosable rows that have a choice and are not already done are sent.
        foreach (var row in Products.Where(p => p.CanChoose && p.Choice != StockSetupChoice.None && !p.IsDone))
        {
            switch (row.Choice)
            {
                case StockSetupChoice.Resale:
                    {
                        // ParsePackSize decides validity; one invalid pack size aborts the whole
                        // request with that row's name.
                        var pack = StockSetupRules.ParsePackSize(row.PackSize, out var packOk);
                        if (!packOk)
                        {
                            error = string.Format("{0}: koli içi adet 2 ile 10.000 arasında bir tam sayı olmalıdır.", row.Name);
                            return null;
                        }
                        decimal? price = null;
                        // An empty purchase price is sent as null. Otherwise it must parse and lie
                        // between 0 and 1,000,000 inclusive; the variable parsed holds the failure
                        // condition.
                        if (!string.IsNullOrWhiteSpace(row.PurchasePrice))
                        {
                            var parsed = !Money.TryParse(row.PurchasePrice, out var value)
                                || value is < 0m or > 1_000_000m;
                            if (parsed)
                            {
                                error = string.Format("{0}: alış fiyatı sıfır ya da daha büyük bir sayı olmalıdır.", row.Name);
                                return null;
                            }
                            price = value;
                        }
                        items.Add(new SetupMenuEntry { ProductId = row.Product.Id, Choice = StockSetupChoice.Resale, PackSize = pack, PurchasePrice = price });
                        break;
                    }
                case StockSetupChoice.Recipe:
                    {
                        // Blank lines are dropped first, so a recipe containing only blank lines
                        // is skipped silently instead of failing.
                        var lines = row.Lines.Where(l => !l.IsBlank).ToList();
                        if (lines.Count == 0)
                        {
                            // Malzemesi yazılmamış tarif gönderilmez.
                            break;
                        }
                        if (lines.Count > 30)
                        {
                            error = string.Format("{0}: en çok 30 malzeme girilebilir.", row.Name);
                            return null;
                        }
                        if (lines.Any(l => !l.IsValid))
                        {
                            error = string.Format("{0}: her malzemenin adı ve sıfırdan büyük bir miktarı olmalıdır.", row.Name);
                            return null;
                        }
                        // Names are compared trimmed and case-insensitively; for example, "Un" and
                        // " un " are reported as a duplicate.
                        var dup = lines.GroupBy(l => l.Name.Trim(), StringComparer.CurrentCultureIgnoreCase).FirstOrDefault(g => g.Count() > 1);
                        if (dup is not null)
                        {
                            error = string.Format("{0}: \"{1}\" iki kez yazılmış. Tek satırda toplayın.", row.Name, dup.Key);
                            return null;
                        }
                        items.Add(new SetupMenuEntry { ProductId = row.Product.Id, Choice = StockSetupChoice.Recipe, Lines = lines.Select(l => l.ToRequest()).ToList() });
                        break;
                    }
                // The filter above excludes None, so this branch handles Untracked and any other
                // choice.
                default:
                    items.Add(new SetupMenuEntry { ProductId = row.Product.Id, Choice = StockSetupChoice.Untracked });
                    break;
            }
        }
        // Any validation error returns null with the first error found; a valid request may still
        // hold zero items.
        return new SetupMenuRequest { Items = items };
    }

    /// <summary>-1 hata, 0 kaydedilecek seçim yoktu.</summary>
    private async Task<int> SaveCoreAsync()
    {
        // A validation failure returns -1 without any network call.
        var request = BuildRequest(out var error);
        if (request is null)
        {
            Fail(error!);
            return -1;
        }
        Message = null;
        MessageIsError = false;
        if (request.Items.Count == 0)
        {
            return 0;
        }
        var results = new List<SetupMenuResultItem>();
        var created = 0;
        StockSetupStateDto? state = null;
        var ok = await _c.Run(async ct =>
        {
            // Entries are sent one chunk after another; for example, 450 entries become calls of
            // 200, 200 and 50, and results and created counts are summed. If a later chunk throws,
            // the earlier chunks have already been sent.
            foreach (var part in request.Items.Chunk(ChunkSize))
            {
                var result = await Ctx.Api.SetupMenuAsync(new SetupMenuRequest { Items = part.ToList() }, ct);
                results.AddRange(result.Items);
                created += result.ItemsCreated;
            }
            // Catalog and state are reloaded only after all chunks, so the rows reflect the
            // server's final view.
            await _c.Catalog.EnsureAsync(ct, true);
            state = await Ctx.Api.GetStockSetupStateAsync(ct);
        });
        if (!ok || state is null)
        {
            return -1;
        }
        IndexCatalog();
        // Every row is updated, not only the rows that were sent, using the freshly loaded state
        // and linked item name.
        foreach (var row in Products)
        {
            row.ApplySaved(ChoiceOf(row.Product.Id, state), _c.Catalog.Items
                .Where(i => i.LinkedProductId == row.Product.Id).Select(i => i.Name).FirstOrDefault());
        }
        RaiseProgress();
        // Failures name at most five products with their reasons; for example, 7 failures show
        // five names followed by "…".
        var done = results.Count(x => x.Done);
        var summary = string.Format("{0} ürün kaydedildi.", done) + (created > 0 ? string.Format(" Stokta {0} yeni kayıt oluştu.", created) : string.Empty);
        var failed = results.Where(x => !x.Done).ToList();
        if (failed.Count > 0)
        {
            Fail(summary + string.Format(" {0} ürün kaydedilemedi: {1}", failed.Count,
                string.Join("; ", failed.Take(5).Select(x => x.ProductName + " (" + StockSetupTexts.Reason(x.Reason) + ")")) + (failed.Count > 5 ? "…" : string.Empty)));
        }
        else
        {
            Info(summary);
        }
        // Returns the number of products saved successfully, so the result is 0 when every entry
        // failed.
        return done;
    }

    internal OpeningStockRequest? BuildOpeningRequest(out string? error)
    {
        error = null;
        if (Warehouse is null)
        {
            error = Strings.Doc_WarehouseRequired;
            return null;
        }
        var lines = new List<StockDocumentLineRequest>();
        // Only filled rows are checked. A filled row with no valid quantity or cost aborts the
        // whole request.
        foreach (var row in OpeningRows.Where(r => r.IsFilled))
        {
            if (row.TotalStock is not { } stock)
            {
                error = string.Format("{0}: miktar sıfırdan büyük bir sayı olmalıdır.", row.Name);
                return null;
            }
            if (row.CostValue is not { } cost)
            {
                error = string.Format("{0}: birim maliyeti sıfır ya da daha büyük bir sayı olmalıdır.", row.Name);
                return null;
            }
            lines.Add(new StockDocumentLineRequest { StockItemId = row.Item.Id, Quantity = stock, Unit = row.Item.Unit, UnitPrice = cost });
        }
        // When nothing is filled, the error points the user to the skip button.
        if (lines.Count == 0)
        {
            error = "Miktar yazılmış satır yok. Yazmadan geçmek için \"Bu adımı atla\" düğmesine basın.";
            return null;
        }
        return new OpeningStockRequest { WarehouseId = Warehouse.Id, Note = "Stok kurulumu: açılış sayımı", Lines = lines };
    }

    [RelayCommand]
    public async Task ApplyOpeningAsync()
    {
        var request = BuildOpeningRequest(out var error);
        if (request is null)
        {
            Fail(error!);
            return;
        }
        // Reuses the token from a failed earlier attempt, so the server can recognize a repeated
        // opening document.
        var token = _openingToken ??= IdempotencyToken.New();
        StockDocumentDto? doc = null;
        var ok = await _c.Run(async ct =>
        {
            // Every retry inside IdempotentRetry uses the same token.
            doc = await IdempotentRetry.RunAsync(token, t => Ctx.Api.CreateOpeningAsync(request, t, ct), null, ct);
        });
        if (!ok || doc is null)
        {
            return;
        }
        // On success the token is cleared, the catalog is reloaded outside Run with no
        // cancellation, and the wizard moves to Done.
        _openingToken = null;
        await _c.Catalog.EnsureAsync(CancellationToken.None, true);
        Step = WizardStep.Done;
        Info(string.Format("Açılış sayımı kaydedildi: {0} satır (belge {1}).", doc.Lines.Count, doc.Code));
    }
}
