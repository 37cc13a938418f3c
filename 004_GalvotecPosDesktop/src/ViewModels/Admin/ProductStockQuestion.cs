/*
 * After a product is added, asks how its stock should be tracked and saves the answer. Ask sets
 * Product, or clears it when the user may not be asked, and Product alone drives visibility, title
 * and the suggested choice. ChooseAsync turns the choice into a single SetupMenuEntry, sends it
 * through the injected runner, clears Product and reports the outcome through Notify. A recipe
 * choice with no matching template makes no API call and hands the product to OpenEditor instead.
 * Later and Reset simply clear Product.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Microsoft.Win32;
using Cp = Galvotec.Pos.Contracts.Printing;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ürün sorusu — eklenen bir ürünün stokta nasıl izleneceğini sorar.
/// <para>
/// Üç seçenek: <b>kendi stoğu</b> (her satışta 1 adet düşer) · <b>malzemeden düşer</b> — ürün adına
/// uyan hazır bir reçete şablonu varsa o kaydedilir; yoksa ürün kartı açılır ve malzemeler oradan
/// girilir · <b>stokta izlenmesin</b>.
/// </para>
/// </summary>
public sealed partial class ProductStockQuestion : ObservableObject
{
    private readonly PageContext _ctx;
    /// <summary>
    /// Runs the given API work with a cancellation token and returns false when it did not succeed;
    /// ChooseAsync stops on false.
    /// </summary>
    private readonly Func<Func<CancellationToken, Task>, Task<bool>> _run;
    /// <summary>
    /// Read each time CanAsk is evaluated; a null license lets both the module check and the manage
    /// check pass.
    /// </summary>
    private readonly Func<ILicenseState?> _license;

    public ProductStockQuestion(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run, Func<ILicenseState?> license)
    { _ctx = ctx; _run = run; _license = license; }

    /// <summary>
    /// Receives a message and a flag; ChooseAsync passes true only when the save fails.
    /// </summary>
    public Action<string, bool>? Notify { get; set; }

    /// <summary>Reçete şablonu bulunamayınca ürün kartı açılır; malzemeler oradaki "Stoktan düşen malzemeler"
    /// bölümünden düzenlenir.</summary>
    public Action<ProductDto>? OpenEditor { get; set; }

    /// <summary>
    /// The only state the question holds: null hides it, and a product shows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVisible), nameof(Title), nameof(SuggestResale), nameof(SuggestRecipe), nameof(SuggestUntracked), nameof(SuggestionText))]
    private ProductDto? _product;

    public bool IsVisible => Product is not null;

    public string Title => Product is null ? string.Empty : $"\"{Product.Name}\" stokta nasıl izlensin?";

    /// <summary>
    /// Not in the notify list, but it is recomputed on every read, so the three Suggest flags and
    /// SuggestionText follow Product.
    /// </summary>
    public StockSetupChoice Suggested => Product is null ? StockSetupChoice.None : StockSetupRules.Suggest(Product.Name);

    public bool SuggestResale => Suggested == StockSetupChoice.Resale;
    public bool SuggestRecipe => Suggested == StockSetupChoice.Recipe;
    public bool SuggestUntracked => Suggested == StockSetupChoice.Untracked;
    public string? SuggestionText => Suggested == StockSetupChoice.None ? null : $"Öneri: {StockSetupTexts.ChoiceName(Suggested)}.";

    /// <summary>Soru yalnızca stok yetkisi olan, stok izleme modülü lisanslı ve yönetim hakkı olan
    /// kullanıcıya sorulur.</summary>
    public bool CanAsk => _ctx.Session.Has(Permission.StockView)
        && (_license.Invoke()?.HasModule(LicensedModule.Inventory) ?? true)
        && (_license.Invoke()?.CanManage ?? true);

    public void Ask(ProductDto product)
    {
        // Open-price products are never asked about, and Product is cleared so an earlier question
        // does not stay open.
        if (!CanAsk || product.IsOpenPrice) { Product = null; return; }
        Product = product;
    }

    public void Reset() => Product = null;

    [RelayCommand]
    private void Later() => Product = null;

    [RelayCommand]
    public async Task ChooseAsync(StockSetupChoice choice)
    {
        // Taken as a local so that Later or Ask changing Product during the await cannot change
        // which product is saved or named.
        var product = Product;
        if (product is null || choice == StockSetupChoice.None) return;

        // Looked up for every choice, but used only when the choice is Recipe.
        var template = StockSetupRules.MatchTemplate(product.Name);
        if (choice == StockSetupChoice.Recipe && template is null)
        {
            // Hazır şablon yoksa malzemeleri kullanıcı ürün kartındaki "Stoktan düşen malzemeler"
            // bölümünden girer.
            Product = null;
            OpenEditor?.Invoke(product);
            Notify?.Invoke($"\"{product.Name}\" için malzemeleri aşağıdaki \"Stoktan düşen malzemeler\" bölümüne yazın.", false);
            return;
        }

        // Resale and Untracked send no lines; for Recipe, each template ingredient is copied field
        // by field into a recipe line.
        var entry = new SetupMenuEntry
        {
            ProductId = product.Id, Choice = choice,
            Lines = choice == StockSetupChoice.Recipe && template is not null
                ? template.Ingredients.Select(i => new SetupRecipeLine { IngredientName = i.Name, StockUnit = i.StockUnit, Group = i.Group, Quantity = i.Quantity, Unit = i.Unit, WastePercent = i.WastePercent }).ToList()
                : new List<SetupRecipeLine>(),
        };

        SetupMenuResultDto? result = null;
        // The call sets result inside the lambda; if the runner returns false or no result
        // arrives, the method returns with Product still set, so the question stays visible.
        if (!await _run(async ct => result = await _ctx.Api.SetupMenuAsync(new SetupMenuRequest { Items = new List<SetupMenuEntry> { entry } }, ct)) || result is null) return;

        // Only one entry was sent, so the first result item is its outcome.
        var item = result.Items.FirstOrDefault();
        Product = null;

        // A missing item counts as a failure too, and its reason is passed on as null.
        if (item is null || !item.Done) { Notify?.Invoke($"\"{product.Name}\" kaydedilemedi: {StockSetupTexts.Reason(item?.Reason)}.", true); return; }

        // Untracked falls to the default branch.
        Notify?.Invoke(choice switch
        {
            StockSetupChoice.Resale => $"\"{product.Name}\" stokta izleniyor; her satışta 1 adet düşer.",
            StockSetupChoice.Recipe => $"\"{product.Name}\" için önerilen reçete kaydedildi. Miktarları ürün kartındaki \"Stoktan düşen malzemeler\" bölümünden düzeltebilirsiniz.",
            _ => $"\"{product.Name}\" için stok takibi yapılmayacak.",
        }, false);
    }
}
