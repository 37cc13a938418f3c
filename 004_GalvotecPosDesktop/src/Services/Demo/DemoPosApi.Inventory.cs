/*
 * Links resale stock items to menu products and bulk-creates resale links and recipes, working on
 * in-memory dictionaries. Every public operation runs inside Run. Those that change stock check
 * the StockManage permission before reading or changing the shared stores (_items, _products,
 * _recipes, _categories, _taxRates). Each new link is set on the stock item and then passed to
 * SetLinkedResaleRecipe. The two setup operations record an outcome per product instead of
 * aborting the batch, and their totals are counted from those outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using StockItemState = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockItem;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi
{
 public Task<StockItemMenuLinkDto> SetStockItemMenuLinkAsync(Guid itemId, StockItemMenuLinkRequest r, CancellationToken ct = default) => Run(() =>
 {
 NeedPerm(Permission.StockManage);
 var item = Item(itemId);
 if (item.Kind != StockItemKind.Resale) throw Problem(Lang.strStockMenuLinkRequiresResale, Lang.strReasonStockMenuLinkRequiresResale, HttpStatusCode.UnprocessableEntity);
 ProductDto product;
 bool created = false;
 // Exactly one of ProductId and NewProduct must be given: with both set, the comparison is false
 // == false; with neither, true == true; both cases throw.
 if (!r.ProductId.HasValue == (r.NewProduct is null)) throw Problem(Lang.strStockMenuLinkRequestInvalid, Lang.strReasonStockMenuLinkRequestInvalid, HttpStatusCode.BadRequest);
 if (r.ProductId is Guid pid)
 {
 product = _products.GetValueOrDefault(pid) ?? throw Problem(Lang.strStockProductNotFound, Lang.strReasonStockProductNotFound, HttpStatusCode.NotFound);
 // A product can be linked to at most one stock item; relinking the same item to its current
 // product passes.
 if (_items.Values.Any(i => i.LinkedProductId == pid && i.Id != itemId)) throw Problem(Lang.strStockMenuLinkConflict, Lang.strReasonStockMenuLinkConflict, HttpStatusCode.Conflict);
 var recipe = _recipes.Values.Where(x => x.ProductId == pid).ToList();
 // An existing recipe on the product blocks the link unless Mine accepts it for this item or the
 // caller asks to replace it.
 if (recipe.Count > 0 && !Mine(recipe, itemId) && !r.ReplaceExistingRecipe) throw Problem(Lang.strStockMenuLinkRecipeConflict, Lang.strReasonStockMenuLinkRecipeConflict, HttpStatusCode.Conflict);
 }
 else
 {
 var n = r.NewProduct!;
 var category = _categories.GetValueOrDefault(n.CategoryId) ?? throw Problem(Lang.strStockProductNotFound, Lang.strReasonStockCategoryNotFound, HttpStatusCode.NotFound);
 // The tax rate falls back in order: the requested rate, then the rate most used by products in
 // the category, then the lowest active rate; First throws if no rate is active.
 var tax = (n.TaxRateId is Guid taxId ? _taxRates.GetValueOrDefault(taxId) : null)
 ?? _products.Values.Where(p => p.CategoryId == category.Id).GroupBy(p => p.TaxRateId).OrderByDescending(g => g.Count()).Select(g => _taxRates.GetValueOrDefault(g.Key)).FirstOrDefault(t => t is not null)
 ?? _taxRates.Values.Where(t => t.IsActive).OrderBy(t => t.RatePercent).First();
 // Products in the category with sort orders 0, 3 and 5 give 6; an empty category gives -1 + 1 =
 // 0.
 int sortOrder = _products.Values.Where(p => p.CategoryId == category.Id).Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1;
 // A blank or whitespace name falls back to the stock item's name.
 product = new ProductDto(Guid.NewGuid(), category.Id, string.IsNullOrWhiteSpace(n.Name) ? item.Name : n.Name.Trim(), null, n.Price, tax.Id, tax.RatePercent, null, null, null, false, sortOrder, true, new List<PortionDto>(), new List<Guid>());
 _products[product.Id] = product;
 created = true;
 Save();
 }
 // Any link to a different product is removed first; relinking to the same product keeps it.
 if (item.LinkedProductId is Guid old && old != product.Id) RemoveLink(old, item.Id);
 item.LinkedProductId = product.Id;
 var recipe2 = SetLinkedResaleRecipe(product.Id, item);
 return new StockItemMenuLinkDto(Dto(item), product.Id, product.Name, created, Dto(recipe2));
 });

 /// <summary>
 /// An unlinked item is returned unchanged rather than rejected.
 /// </summary>
 public Task<StockItemDto> RemoveStockItemMenuLinkAsync(Guid itemId, CancellationToken ct = default) => Run(() => { NeedPerm(Permission.StockManage); var item = Item(itemId); if (item.LinkedProductId is Guid pid) { RemoveLink(pid, item.Id); item.LinkedProductId = null; } return Dto(item); });

 public Task<SetupResaleResultDto> SetupResaleAsync(SetupResaleRequest r, CancellationToken ct = default) => Run(() =>
 {
 NeedPerm(Permission.StockManage);
 var results = new List<SetupResaleResultItem>();
 // Duplicate ProductIds keep only their first entry, so later pack sizes for that product are
 // ignored.
 foreach (var entry in r.Items.GroupBy(e => e.ProductId).Select(g => g.First()))
 {
 if (!_products.TryGetValue(entry.ProductId, out var product))
 {
 // The product is unknown, so a generic item name stands in for its name.
 results.Add(new SetupResaleResultItem(entry.ProductId, Lang.strItemName, SetupOutcome.Failed, null, Lang.strStockProductNotFound));
 continue;
 }
 var linked = _items.Values.FirstOrDefault(i => i.LinkedProductId == product.Id);
 if (linked is not null)
 {
 // An already linked item still receives the pack conversion, so a rerun can add pack sizes.
 AddPackConversion(linked, entry.PackSize);
 results.Add(new SetupResaleResultItem(product.Id, product.Name, SetupOutcome.AlreadyLinked, linked.Id, null));
 continue;
 }
 // A candidate is an active, unlinked resale item whose name matches the product's name, ignoring
 // case.
 var match = _items.Values.FirstOrDefault(i => i.Kind == StockItemKind.Resale && i.IsActive && i.LinkedProductId is null && string.Equals(i.Name, product.Name, StringComparison.CurrentCultureIgnoreCase));
 var ownerRecipe = _recipes.Values.Where(x => x.ProductId == product.Id).ToList();
 // An existing recipe fails the entry when no item matches or when Mine does not accept it for the
 // matched item.
 if (ownerRecipe.Count > 0 && (match is null || !Mine(ownerRecipe, match.Id)))
 {
 results.Add(new SetupResaleResultItem(product.Id, product.Name, SetupOutcome.Failed, null, Lang.strStockMenuLinkRecipeConflict));
 continue;
 }
 // Only piece-counted items can be linked to a product here.
 if (match is not null && match.Unit != StockUnit.Piece)
 {
 results.Add(new SetupResaleResultItem(product.Id, product.Name, SetupOutcome.Failed, null, Lang.strStockRecipeUnitIncompatible));
 continue;
 }
 var outcome = SetupOutcome.Linked;
 if (match is null)
 {
 // The new item's group is the product category's name, or null if the category is missing.
 match = new StockItemState { Id = Guid.NewGuid(), Name = product.Name, Unit = StockUnit.Piece, Kind = StockItemKind.Resale, Group = _categories.GetValueOrDefault(product.CategoryId)?.Name, DefaultSupplierId = null };
 _items[match.Id] = match;
 outcome = SetupOutcome.Created;
 }
 AddPackConversion(match, entry.PackSize);
 match.LinkedProductId = product.Id;
 SetLinkedResaleRecipe(product.Id, match);
 results.Add(new SetupResaleResultItem(product.Id, product.Name, outcome, match.Id, null));
 }
 return new SetupResaleResultDto(results.Count(x => x.Outcome == SetupOutcome.Created), results.Count(x => x.Outcome == SetupOutcome.Linked), results.Count(x => x.Outcome == SetupOutcome.AlreadyLinked), results.Count(x => x.Outcome == SetupOutcome.Failed), results);
 });

 private static void AddPackConversion(StockItemState item, int? packSize)
 {
 // Null, 0 and 1 add nothing; a pack size of 6 adds a conversion with factor 6.
 if (packSize is null or < 2) return;
 var name = string.Format(Lang.strStockPackOption, packSize.Value);
 // An existing conversion with the same name (ignoring case) is reused, so repeated setup does not
 // duplicate it.
 var conversion = item.Conversions.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
 if (conversion is null) item.Conversions.Add(conversion = new StockItemConversionDto(Guid.NewGuid(), name, packSize.Value));
 // Only an item without a default purchase conversion gets this one as its default.
 item.DefaultPurchaseConversionId ??= conversion.Id;
 }

 public Task<SetupRecipesResultDto> SetupRecipesAsync(SetupRecipesRequest r, CancellationToken ct = default) => Run(() =>
 {
 NeedPerm(Permission.StockManage);
 var results = new List<SetupRecipeResultItem>();
 int createdItems = 0;
 var processedProducts = new HashSet<Guid>();
 foreach (var recipeEntry in r.Recipes)
 {
 if (!_products.TryGetValue(recipeEntry.ProductId, out var product))
 {
 results.Add(new SetupRecipeResultItem(recipeEntry.ProductId, Lang.strItemName, false, Lang.strStockProductNotFound)); continue;
 }
 // A product is skipped if it already has any recipe or appears again in this request; HashSet.Add
 // returns false for the repeat.
 if (_recipes.Values.Any(x => x.ProductId == product.Id) || !processedProducts.Add(product.Id))
 {
 results.Add(new SetupRecipeResultItem(product.Id, product.Name, false, Lang.strStockMenuLinkRecipeConflict)); continue;
 }
 // Planned new items are keyed by name, ignoring case, so an ingredient repeated within one recipe
 // maps to a single new item.
 var pending = new Dictionary<string, StockItemState>(StringComparer.CurrentCultureIgnoreCase);
 var lines = new List<RecipeLineRequest>();
 string? warning = null;
 foreach (var line in recipeEntry.Lines)
 {
 var name = line.IngredientName.Trim();
 var item = _items.Values.Where(i => i.IsActive).FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.CurrentCultureIgnoreCase))
 ?? (pending.TryGetValue(name, out var planned) ? planned : pending[name] = new StockItemState { Id = Guid.NewGuid(), Name = name, Group = As(line.Group), Unit = line.StockUnit, Kind = StockItemKind.RawMaterial });
 // One incompatible unit abandons the whole recipe; its planned items are never added, since that
 // happens only after the loop.
 if (line.Unit is StockUnit requested && requested != item.Unit && !StockUnits.AreCompatible(requested, item.Unit))
 { warning = Lang.strStockRecipeUnitIncompatible; break; }
 lines.Add(new RecipeLineRequest { StockItemId = item.Id, Quantity = line.Quantity, Unit = line.Unit, WastePercent = line.WastePercent });
 }
 if (warning is not null) { results.Add(new SetupRecipeResultItem(product.Id, product.Name, false, warning)); continue; }
 // New ingredient items are committed only once every line of the recipe is valid.
 foreach (var item in pending.Values) { _items[item.Id] = item; createdItems++; }
 var recipe = new RecipeState { ProductId = product.Id, Name = Lang.strRecipeName, Lines = lines }; _recipes[recipe.Id] = recipe; results.Add(new SetupRecipeResultItem(product.Id, product.Name, true, null));
 }
 // Success and failure totals partition the results list; createdItems counts new stock items, not
 // recipes.
 return new SetupRecipesResultDto(results.Count(x => x.Created), results.Count(x => !x.Created), createdItems, results);
 });

 /// <summary>
 /// Clears stock-side stores only; products, categories and tax rates remain.
 /// </summary>
 internal void ResetStock() { _items.Clear(); _movements.Clear(); _purchases.Clear(); _recipes.Clear(); _modifierStockLinks.Clear(); _productOrigins.Clear(); _checkpoints.Clear(); }

 public Task<StockSetupStateDto> GetStockSetupStateAsync(CancellationToken ct = default) => Run(BuildStockSetupState);
 }
