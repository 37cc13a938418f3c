/*
 * Holds the stock-setup state for one menu product. The constructor stores the product, the saved
 * decision and three callbacks, then starts the current choice from the saved decision, or from
 * the name-based suggestion when nothing is saved. The three radio-style flags go through Pick,
 * which ignores input on locked rows. Any Choice change may fill template ingredients, re-raises
 * every derived property and calls the shared change callback. ApplySaved later pulls the row to
 * the persisted decision, and ingredient rows report their edits and removals back through
 * LinesChanged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Bir menü ürününün stok satırı — dükkân ürünlerinden ilk "stok kartı" akışı.</summary>
public sealed partial class SetupProductRow : ObservableObject
{
    /// <summary>
    /// _find and _names are only handed on to each SetupIngredientRow. _changed is called after
    /// every choice or ingredient change.
    /// </summary>
    private readonly Func<string, StockItemDto?> _find;
    private readonly Func<IReadOnlyList<string>> _names;
    private readonly Action _changed;

    public SetupProductRow(ProductDto product, string categoryName, StockSetupChoice saved, string? linkedItemName,
        Func<string, StockItemDto?> find, Func<IReadOnlyList<string>> names, Action changed)
    {
        Product = product;
        CategoryName = categoryName;
        _find = find;
        _names = names;
        _changed = changed;

        Template = StockSetupRules.MatchTemplate(product.Name);
        Suggested = StockSetupRules.Suggest(product.Name);
        // These backing fields are set directly, so no change notifications or partial hooks run
        // during construction.
        _savedChoice = saved;
        _linkedItemName = linkedItemName;

        // Writing the field skips OnChoiceChanged. Assigning the property on the next line does
        // run it, so a Recipe suggestion with a template fills Lines right away and invokes
        // _changed.
        _choice = saved;
        if (saved == StockSetupChoice.None && Suggested != StockSetupChoice.None)
            Choice = Suggested;
    }

    public ProductDto Product { get; }
    public string CategoryName { get; }
    public string Name => Product.Name;

    // ===== Stok kartı ================
    public bool CanOpenCard => SavedChoice == StockSetupChoice.Resale;

    internal Action<SetupProductRow>? OpenCardHandler { get; set; }

    [RelayCommand]
    private void OpenCard() => OpenCardHandler?.Invoke(this);

    public string PriceText => Money.Format(Product.Price, "TRY");

    /// <summary>Hazır reçete önerisi — yoksa null.</summary>
    public RecipeTemplate? Template { get; }
    public bool HasTemplate => Template is not null;

    /// <summary>Ad eşleşmesinden gelen tahmin — kaydedilmez, sadece önerilir.</summary>
    public StockSetupChoice Suggested { get; }

    public bool IsResale
    {
        get => Choice == StockSetupChoice.Resale;
        // A false value is ignored and only true selects, so a radio button that is being cleared
        // cannot undo the choice.
        set { if (value) Pick(StockSetupChoice.Resale); }
    }

    public bool IsRecipe
    {
        get => Choice == StockSetupChoice.Recipe;
        set { if (value) Pick(StockSetupChoice.Recipe); }
    }

    public bool IsUntracked
    {
        get => Choice == StockSetupChoice.Untracked;
        set { if (value) Pick(StockSetupChoice.Untracked); }
    }

    private void Pick(StockSetupChoice choice)
    {
        // On a locked row (saved as Resale or Recipe) user picks are dropped. A row saved as
        // Untracked or None stays editable.
        if (IsLocked) return;
        Choice = choice;
        // Bir şey seçilince detayı kendiliğinden aç; stoğu sayılmayan üründe kapat.
        IsExpanded = choice != StockSetupChoice.Untracked;
    }

    /// <summary>Detay panosu yalnız kilitli olmayan, stoğu izlenen seçimlerde anlamlıdır; stoğu yoksa boş alan açmayız.</summary>
    public bool CanExpand => !IsLocked && Choice is StockSetupChoice.Resale or StockSetupChoice.Recipe;

    [RelayCommand]
    private void ToggleDetails() => IsExpanded = !IsExpanded;

    /// <summary>
    /// Only Resale and Recipe lock a row, so a saved Untracked decision can still be changed here.
    /// </summary>
    public bool IsLocked => SavedChoice is StockSetupChoice.Resale or StockSetupChoice.Recipe;
    public bool CanChoose => !IsLocked;
    /// <summary>
    /// Example: saved Untracked and Choice Recipe gives IsDone false and IsPending true. Saved
    /// Resale and Choice Resale gives IsDone true.
    /// </summary>
    public bool IsDone => SavedChoice != StockSetupChoice.None && Choice == SavedChoice;
    public bool IsPending => !IsDone && Choice != StockSetupChoice.None;

    /// <summary>Panonun "Ürünü satıyorum" dalı — iki alan, uydurma yok.</summary>
    public bool ShowResaleFields => Choice == StockSetupChoice.Resale && !IsLocked && IsExpanded;

    /// <summary>Panonun "Reçete var" dalı.</summary>
    public bool ShowRecipeEditor => Choice == StockSetupChoice.Recipe && !IsLocked && IsExpanded;

    /// <summary>Reçeteli ama henüz hiçbir malzeme yazılmamış.</summary>
    public bool NeedsLines => Choice == StockSetupChoice.Recipe
                              && !IsLocked
                              && Lines.All(l => l.IsBlank);

    /// <summary>Kapalı panodaki seçimin özeti — "Koli içi 24 adet · alış 120 ₺".</summary>
    public string? SummaryText
    {
        get
        {
            // The summary appears only while the panel is closed and could be opened. Otherwise it
            // is null.
            if (IsExpanded || !CanExpand) return null;

            if (Choice == StockSetupChoice.Recipe)
                return NeedsLines
                    ? "Malzeme bekliyor: sağdaki oka dokunup malzemeleri yazın."
                    : string.Join(", ", Lines.Where(l => !l.IsBlank)
                                             .Select(l => $"{l.Name.Trim()} {l.Quantity.Trim()} {l.Unit?.Text}".Trim()));

            // With PackSize " 24 " and PurchasePrice "120" this yields "Koli içi 24 adet · alış
            // 120 ₺". With both blank it returns null.
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(PackSize)) bits.Add($"Koli içi {PackSize.Trim()} adet");
            if (!string.IsNullOrWhiteSpace(PurchasePrice)) bits.Add($"alış {PurchasePrice.Trim()} ₺");
            return bits.Count == 0 ? null : string.Join(" · ", bits);
        }
    }

    // ===== Hazır reçete önerisi =======
    [ObservableProperty] private bool _usedTemplate;

    public string? TemplateNote => UsedTemplate && Template is not null
        ? $"Hazır öneri: {Template.Title}. Miktarlar tahminidir; kendi tarifinize göre düzeltin."
        : null;

    public string StatusText
    {
        get
        {
            if (!IsDone)
            {
                if (Choice == StockSetupChoice.None) return string.Empty;
                // The suggestion prefix appears only while the current unsaved choice equals the
                // name-based suggestion.
                var hint = Choice == Suggested ? $"Öneri: {StockSetupTexts.ChoiceName(Suggested)} · " : string.Empty;
                return hint + "Henüz kaydedilmedi";
            }

            // A saved None cannot reach this point because IsDone needs a non-None saved choice.
            // The default arm therefore covers Untracked.
            return SavedChoice switch
            {
                StockSetupChoice.Resale => LinkedItemName is null
                    ? "Tamam. Stokta izleniyor; her satışta 1 adet düşer."
                    : $"Tamam. Stokta \"{LinkedItemName}\" olarak izleniyor; her satışta 1 adet düşer.",
                StockSetupChoice.Recipe => "Tamam. Reçetesi var. Değiştirmek için Stok → Reçeteler bölümünü açın.",
                _ => "Tamam. Bu ürünün stoğu sayılmıyor.",
            };
        }
    }

    private void RaiseAll()
    {
        // The listed properties are computed, not stored, and depend on Choice, SavedChoice or
        // IsExpanded, so all of them are re-raised together.
        foreach (var p in new[]
        {
            nameof(IsResale), nameof(IsRecipe), nameof(IsUntracked),
            nameof(IsLocked), nameof(CanChoose), nameof(IsDone), nameof(IsPending),
            nameof(ShowResaleFields), nameof(ShowRecipeEditor), nameof(NeedsLines),
            nameof(StatusText), nameof(CanExpand), nameof(SummaryText),
        })
        {
            OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// Called by each ingredient row on edit and after its removal, so the recipe summary and
    /// NeedsLines follow the lines.
    /// </summary>
    private void LinesChanged()
    {
        OnPropertyChanged(nameof(NeedsLines));
        OnPropertyChanged(nameof(SummaryText));
        _changed?.Invoke();
    }

    // ===== Reçete satırları ===========
    public ObservableCollection<SetupIngredientRow> Lines { get; } = new();

    /// <summary>
    /// The remove callback takes the line out of Lines before refreshing, so NeedsLines sees the
    /// shorter list.
    /// </summary>
    private SetupIngredientRow NewLine(TemplateIngredient? t = null)
        => new(_find, _names, l => { Lines.Remove(l); LinesChanged(); }, LinesChanged, t);

    private void ApplyTemplate()
    {
        if (Template is null) return;
        // Any existing lines are discarded and replaced by the template's ingredients.
        Lines.Clear();
        foreach (var t in Template.Ingredients) Lines.Add(NewLine(t));
        UsedTemplate = true;   // nereden geldi, dürüstçe söylenir
        LinesChanged();
    }

    [RelayCommand]
    private void UseTemplate()
    {
        // The command runs even when lines already exist, so it overwrites what the user typed.
        ApplyTemplate();
        IsExpanded = true;
    }

    [RelayCommand]
    private void AddLine()
    {
        // New lines start blank, so NeedsLines stays true until a line gets content.
        Lines.Add(NewLine());
        IsExpanded = true;
        LinesChanged();
    }

    /// <summary>Satırı dükkânın kayıtlı kararına çeker. Kayıtlı karar değişmediyse ve satır kilitli
    /// değilse kullanıcının seçimine elimizi sürmeyiz.</summary>
    internal void ApplySaved(StockSetupChoice saved, string? linkedItemName)
    {
        LinkedItemName = linkedItemName;

        // The previous saved decision is kept to tell whether the stored decision actually
        // changed.
        var wasDone = SavedChoice;
        SavedChoice = saved;

        // Choice is overwritten only when the new saved decision is not None and the row is now
        // locked or the decision changed. Example: saved stays Untracked while the user picked
        // Resale, so Resale is kept.
        if (saved != StockSetupChoice.None && (IsLocked || wasDone != saved) && Choice != saved)
            Choice = saved;

        // Raised even when SavedChoice was unchanged and its own hook did not fire, so StatusText
        // and the flags reflect the new linked name and choice.
        RaiseAll();
    }

    partial void OnSavedChoiceChanged(StockSetupChoice value)
    {
        RaiseAll();
        OnPropertyChanged(nameof(CanOpenCard));
    }
    partial void OnLinkedItemNameChanged(string? value) => OnPropertyChanged(nameof(StatusText));

    /// <summary>
    /// Runs for every Choice change, including the constructor's suggestion assignment, ApplySaved
    /// and the category SetAll.
    /// </summary>
    partial void OnChoiceChanged(StockSetupChoice value)
    {
        // Reçeteli seçilince henüz satır yoksa hazır öneri doldurulur.
        if (value == StockSetupChoice.Recipe && !IsLocked && Lines.Count == 0 && Template is not null)
            ApplyTemplate();

        RaiseAll();
        _changed?.Invoke();
    }

    partial void OnUsedTemplateChanged(bool value) => OnPropertyChanged(nameof(TemplateNote));

    // Panonun girdileri — çift taraflı bağlı. Dönüşüm düşürmez, sadece gösterir
    // ve değişince adının altındaki özet yazı da değişir.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SummaryText))] private string _packSize = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SummaryText))] private string _purchasePrice = string.Empty;
    /// <summary>
    /// Expanding or collapsing swaps the detail editors for the one-line summary.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowResaleFields), nameof(ShowRecipeEditor), nameof(SummaryText))]
    private bool _isExpanded;
}
