/*
 * Commands for the menu admin screen that add, reprice, reorder, copy, deactivate and delete
 * products, delete categories, and upload or remove product images. The write commands check
 * Guard() or CanWrite first, then call the API through Run. After a successful save they patch the
 * local product list with Replace or a rebuilt _allProducts, then refresh the visible rows with
 * Rebuild, FilterProducts or row.Apply. If a row edit fails validation, Guard or the server call,
 * its text or flag is restored from row.Dto, so the Dto always holds the last saved state. Update
 * requests start from RequestOf(saved Dto) and override only the changed field with a `with`
 * expression.
 */
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

// Menü ve ürün kartları.
public sealed partial class MenuAdminSection : AdminSection
{
    // Silme kuralı: geçmiş satışlı ürün fiziksel silinmez, satıştan kaldırılır (raporlar bozulmasın diye).
    [RelayCommand]
    private async Task DeleteCategoryAsync()
    {
        // The selection is captured in a local so that the confirm text, the API call and the
        // final message all refer to the same category, even if the selection changes during the
        // awaits.
        var category = SelectedCategory;
        if (category is null || !Guard()) return;
        // The product count comes from the local cache and is used only for the confirmation text.
        var count = _allProducts.Count(p => p.CategoryId == category.Id);
        if (!await Ctx.Dialogs.ConfirmAsync("Kategoriyi sil",
                $"\"{category.Name}\" kategorisi ve içindeki {count} ürün silinsin mi? Daha önce satılmış ürünler silinmez, satıştan kaldırılır.",
                "Sil", "Vazgeç", danger: true)) return;
        MenuDeleteResultDto? result = null;
        // Run reports only success, so the lambda writes the server's result into the outer
        // variable.
        var ok = await Run(async ct => result = await Ctx.Api.DeleteCategoryPermanentAsync(category.Id, ct));
        if (!ok || result is null) return;
        Editing = null;
        await ReloadAsync();
        // Deactivated == 0 means every record was physically removed. Otherwise the message
        // reports both counts, e.g. 3 deleted and 2 taken off sale.
        Message = result.Deactivated == 0
            ? $"\"{category.Name}\" silindi ({result.Deleted} kayıt)."
            : $"{result.Deleted} kayıt silindi; {result.Deactivated} kayıt geçmiş satışlarda olduğu için satıştan kaldırıldı.";
    }

    /// <summary>
    /// Moves id by delta positions in place. It returns false when id is missing or the target
    /// falls outside the list. For example, with [A,B,C], A with -1 gives to = -1 and returns
    /// false, while B with +1 gives [A,C,B].
    /// </summary>
    private static bool Swap(List<Guid> order, Guid id, int delta)
    {
        var index = order.IndexOf(id);
        var to = index + delta;
        if (index < 0 || to < 0 || to >= order.Count) return false;
        (order[index], order[to]) = (order[to], order[index]);
        return true;
    }

    /// <summary>
    /// Setting false before true raises a change notification even when the flag is already true,
    /// so a bound view can refocus the name box after every add.
    /// </summary>
    private void FocusNewNameNow()
    {
        FocusNewName = false;
        FocusNewName = true;
    }

    // ---- hızlı ürün ekleme (kapıda akış: kategori seç -> ad yaz -> fiyat yaz -> Enter) ----

    [RelayCommand]
    private async Task AddQuickProductAsync()
    {
        if (!Guard()) return;
        var category = SelectedCategory;
        if (category is null) { Error = "Önce bir kategori ekleyin (ör. İçecekler)."; return; }
        var name = NewName.Trim();
        if (name.Length == 0) { Error = "Ürün adını yazın."; FocusNewNameNow(); return; }
        // Negative prices are rejected, but zero is accepted.
        if (!Money.TryParse(NewPrice, out var price) || price < 0) { Error = "Fiyatı rakamla yazın, örnek: 85 ya da 85,50."; return; }
        // Aynı kategoride aynı (büyük/küçük harf duyarsız) ad tekrarlanmaz.
        if (_allProducts.Any(p => p.CategoryId == category.Id && string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        { Error = $"Bu kategoride \"{name}\" zaten var. Farklı bir ad yazın ya da listedeki fiyatı değiştirin."; return; }
        // The pattern binds tax only when a default rate exists; without one, no product can be
        // created.
        if (DefaultTaxRate is not { } tax) { Error = "KDV oranı tanımlı değil. Destek ile görüşün."; return; }
        // Sıra: kategorinin en sonuna ekle.
        var sortOrder = _allProducts.Where(p => p.CategoryId == category.Id).Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        // The new product takes its kitchen station from its category.
        var request = new ProductRequest { CategoryId = category.Id, Name = name, Price = price, TaxRateId = tax.Id, SortOrder = sortOrder, KitchenStation = category.Dto.KitchenStation };
        ProductDto? saved = null;
        if (!await Run(async ct => saved = await Ctx.Api.SaveProductAsync(null, request, ct))) return;
        if (saved is null) return;
        Replace(saved);
        Rebuild();
        NewName = string.Empty;
        NewPrice = string.Empty;
        Message = $"\"{saved.Name}\" eklendi ({Money.Format(saved.Price)}).";
        StockAsk.Ask(saved);
        // The name and price boxes are cleared and focus returns to the name box, so the next
        // product can be typed straight away.
        FocusNewNameNow();
    }

    [RelayCommand]
    private async Task CommitPriceAsync(MenuProductRow? row)
    {
        if (row is null || row.HasPortions) return; // porsiyonlu ürünün fiyatı porsiyonlarda; tek satırı ezmek boşa kaydı yapardı
        if (!Money.TryParse(row.PriceText, out var price) || price < 0)
        { Error = "Fiyatı rakamla yazın, örnek: 85 ya da 85,50."; row.PriceText = row.Dto.Price.ToString("0.##", Money.Turkish); return; }
        // An unchanged value skips the server call, so leaving the box without editing costs
        // nothing.
        if (price == row.Dto.Price) return;
        if (!Guard()) { row.PriceText = row.Dto.Price.ToString("0.##", Money.Turkish); return; }
        ProductDto? saved = null;
        var ok = await Run(async ct => saved = await Ctx.Api.SaveProductAsync(row.Id, RequestOf(row.Dto) with { Price = price }, ct));
        if (!ok || saved is null) { row.PriceText = row.Dto.Price.ToString("0.##", Money.Turkish); return; }
        Replace(saved);
        row.Apply(saved);
        row.JustSaved = true;
        Message = $"\"{saved.Name}\" fiyatı {Money.Format(saved.Price)} oldu.";
        // The call is not awaited: the saved mark clears by itself after SavedMarkDuration while
        // the command finishes.
        _ = ClearSavedMarkAsync(row);
    }

    private static async Task ClearSavedMarkAsync(MenuProductRow row)
    {
        await Task.Delay(SavedMarkDuration);
        row.JustSaved = false;
    }

    /// <summary>
    /// Returns an empty string when Find gives no specific price for that channel and portion, so
    /// the box shows blank rather than zero.
    /// </summary>
    internal static string ChannelText(ProductDto p, OrderType channel, Guid? portionId =
        null) => ProductChannelPricing.Find(p, channel, portionId) is { } v ? v.ToString("0.##", Money.Turkish) : string.Empty;

    /// <summary>
    /// Turns saved channel prices back into requests. DineIn entries are dropped, as are entries
    /// for portions the product no longer has. A portion id becomes its index in Portions, e.g.
    /// with portions [P1,P2], a price for P2 gets PortionIndex 1.
    /// </summary>
    internal static List<ProductChannelPriceRequest> ChannelRequestsOf(ProductDto p)
    {
        var portions = p.Portions.Select(x => x.Id).ToList();
        return (p.ChannelPrices ?? Array.Empty<ProductChannelPriceDto>())
            .Where(r => r.Channel != OrderType.DineIn && (r.PortionId is null || portions.Contains(r.PortionId.Value)))
            .Select(r => new ProductChannelPriceRequest { Channel = r.Channel, PortionIndex = r.PortionId is { } id ? portions.IndexOf(id) : null, Price = r.Price })
            .ToList();
    }

    // Boş alan geçerli (ortak fiyat), doluysa 0 ve sonrası olmalı.
    private static bool TryChannelPrice(string? text, out decimal? price)
    {
        price = null;
        // A blank box counts as valid and yields a null price, meaning no channel-specific price.
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!Money.TryParse(text, out var v) || v < 0) return false;
        price = v;
        return true;
    }

    [RelayCommand]
    private async Task CommitChannelPriceAsync(MenuProductRow? row)
    {
        if (row is null || row.HasPortions) return; // porsiyonlu ürünün fiyatı porsiyonlarda; tek satırı ezmek boşa kaydı yapardı
        // Both boxes must parse. If either fails, both are reset from the Dto.
        if (!TryChannelPrice(row.DeliveryText, out var delivery) || !TryChannelPrice(row.TakeAwayText, out var takeAway))
        { Error = "Fiyatı rakamla yazın, örnek: 85 ya da 85,50."; row.ResetChannelTexts(); return; }
        // Silerken de (ikisi de boş) kayıt geçer, boş kanal patlatılmaz.
        if (delivery == ProductChannelPricing.Find(row.Dto, OrderType.Delivery, null) &&
            takeAway == ProductChannelPricing.Find(row.Dto, OrderType.TakeAway, null)) return;
        if (!Guard()) { row.ResetChannelTexts(); return; }
        // Portion-level channel prices from the Dto are kept, and the product-level ones are
        // rebuilt from the two boxes. A blank box adds no entry, which removes that channel price
        // on save.
        var list = ChannelRequestsOf(row.Dto).Where(r => r.PortionIndex is not null).ToList();
        if (delivery is { } d) list.Add(new ProductChannelPriceRequest { Channel = OrderType.Delivery, Price = d });
        if (takeAway is { } t) list.Add(new ProductChannelPriceRequest { Channel = OrderType.TakeAway, Price = t });
        ProductDto? saved = null;
        // ChannelPrices replaces the whole saved list, which is why the kept portion entries must
        // be included.
        if (!await Run(async ct => saved = await Ctx.Api.SaveProductAsync(row.Id, RequestOf(row.Dto) with { ChannelPrices = list }, ct)) || saved is null)
        { row.ResetChannelTexts(); return; }
        Replace(saved);
        row.Apply(saved);
        row.JustSaved = true;
        _ = ClearSavedMarkAsync(row);
    }

    /// <summary>
    /// Returns null if any box in the edit model fails to parse, so the caller can reject the whole
    /// edit.
    /// </summary>
    private static List<ProductChannelPriceRequest>? ChannelRequestsOf(ProductEditModel e)
    {
        var list = new List<ProductChannelPriceRequest>();
        // Local helper: it appends a request only for a non-blank valid price and returns false
        // only on invalid text.
        bool Add(int? porsiyon, OrderType channel, string? txt)
        {
            if (!TryChannelPrice(txt, out var v)) return false;
            if (v is { } amount) list.Add(new ProductChannelPriceRequest { Channel = channel, Price = amount, PortionIndex = porsiyon });
            return true;
        }
        if (!Add(null, OrderType.Delivery, e.DeliveryPrice) || !Add(null, OrderType.TakeAway, e.TakeAwayPrice)) return null;
        // The index counts only portion rows with a name, so PortionIndex lines up with the portions
        // that will actually be saved. Unnamed rows are skipped and do not take an index.
        int row = 0;
        // Rows "Small", "" and "Large" give Small index 0 and Large index 1.
        foreach (var por in e.PortionRows.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
        {
            if (!Add(row, OrderType.Delivery, por.DeliveryPrice) || !Add(row, OrderType.TakeAway, por.TakeAwayPrice)) return null;
            row++;
        }
        return list;
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(MenuProductRow? row)
    {
        if (row is null) return;
        // row.IsActive already holds the user's click, so a failed guard or save puts it back to
        // the saved value.
        if (!Guard()) { row.IsActive = row.Dto.IsActive; return; }
        var active = row.IsActive;
        if (active == row.Dto.IsActive) return;
        ProductDto? saved = null;
        if (!await Run(async ct => saved = await Ctx.Api.SaveProductAsync(row.Id, RequestOf(row.Dto) with { IsActive = active }, ct)) || saved is null)
        { row.IsActive = row.Dto.IsActive; return; }
        Replace(saved);
        row.Apply(saved);
        Message = active ? $"\"{saved.Name}\" yeniden satışta." : $"\"{saved.Name}\" satıştan kaldırıldı (kasada görünmez).";
        // A deactivated row disappears only when inactive products are hidden, which needs a
        // rebuild. Otherwise only the inactive counters change.
        if (!active && !ShowInactive) Rebuild();
        else { OnPropertyChanged(nameof(InactiveCount)); OnPropertyChanged(nameof(InactiveText)); }
    }

    [RelayCommand]
    private async Task MoveProductUpAsync(MenuProductRow? row) => await MoveProductByAsync(row, -1);

    [RelayCommand]
    private async Task MoveProductDownAsync(MenuProductRow? row) => await MoveProductByAsync(row, +1);

    private async Task MoveProductByAsync(MenuProductRow? row, int delta)
    {
        if (row is null || !Guard()) return;
        // The order is built like the displayed list (SortOrder, then Name), so equal sort orders
        // are resolved before the swap.
        var order = _allProducts.Where(p => p.CategoryId == row.Dto.CategoryId)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name).Select(p => p.Id).ToList();
        if (!Swap(order, row.Id, delta)) return;
        if (!await Run(ct => Ctx.Api.ReorderProductsAsync(order, ct))) return;
        // Once the server accepts, each product in that category gets its list position as
        // SortOrder (0..n-1); other categories are unchanged. For [A,C,B], B gets 2.
        _allProducts = _allProducts
            .Select(p => order.IndexOf(p.Id) is var at and >= 0 ? p with { SortOrder = at } : p)
            .ToList();
        FilterProducts();
    }

    [RelayCommand]
    private async Task CopyProductAsync(MenuProductRow? row)
    {
        // Works from a list row or, when called without one, from the product open in the editor.
        var source = row?.Dto ?? (Editing?.Id is { } id ? _allProducts.FirstOrDefault(p => p.Id == id) : null);
        if (source is null || !Guard()) return;
        var title = source.Name + " (kopya)";
        // The name is cut to 100 characters after " (kopya)" is appended, so a long name can lose
        // that suffix.
        if (title.Length > 100) title = title[..100];
        // Yeni ürün en sona.
        var sortOrder = _allProducts.Where(p => p.CategoryId == source.CategoryId).Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        var request = RequestOf(source) with
        {
            Name = title, SortOrder = sortOrder,
            Barcode = null, ShortCode = null, // kopyada iki ürün aynı barkodu paylaşamaz
            Portions = source.Portions.Select(x => new PortionRequest { Name = x.Name, Price = x.Price, SortOrder = x.SortOrder }).ToList(),
            ChannelPrices = ChannelRequestsOf(source)
        };
        ProductDto? saved = null;
        if (!await Run(async ct => saved = await Ctx.Api.SaveProductAsync(null, request, ct)) || saved is null) return;
        Replace(saved);
        Rebuild();
        Message = $"\"{source.Name}\" kopyalandı. Adını ve fiyatını düzeltebilirsiniz.";
        // The copy is opened for editing only if it is among the currently visible rows.
        var copy = Products.FirstOrDefault(p => p.Id == saved.Id);
        if (copy is not null) EditProduct(copy);
    }

    [RelayCommand]
    private async Task DeleteProductAsync(MenuProductRow? row)
    {
        var target = row?.Dto ?? (Editing?.Id is { } id ? _allProducts.FirstOrDefault(p => p.Id == id) : null);
        if (target is null || !Guard()) return;
        if (!await Ctx.Dialogs.ConfirmAsync("Ürünü sil", $"\"{target.Name}\" silinsin mi? Daha önce satıldıysa raporlar bozulmasın diye silinmez, yalnız satıştan kaldırılır.",
                "Sil", "Vazgeç", danger: true)) return;
        MenuDeleteResultDto? result = null;
        if (!await Run(async ct => result = await Ctx.Api.DeleteProductPermanentAsync(target.Id, ct)) || result is null) return;
        if (Editing?.Id == target.Id) Editing = null;
        // Deleted > 0 means the product is gone. Otherwise the server kept it for past sales, and
        // the local copy is marked inactive instead.
        _allProducts = result.Deleted > 0
            ? _allProducts.Where(p => p.Id != target.Id).ToList()
            : _allProducts.Select(p => p.Id == target.Id ? p with { IsActive = false } : p).ToList();
        Rebuild();
        Message = result.Deleted > 0 ? $"\"{target.Name}\" silindi." : $"\"{target.Name}\" daha önce satıldığı için silinmedi; satıştan kaldırıldı.";
    }

    // ---- ürün düzenleme (ekran kendi kutusunda açılır) ----

    private async Task LoadImageAsync(ProductEditModel model)
    {
        if (model.Id is not { } id) return;
        try
        {
            // Any exception while fetching or loading leaves Image null instead of breaking the
            // editor.
            model.Image = ProductImageShrinker.Load(await Ctx.Api.GetProductImageAsync(id, CancellationToken.None), 160);
        }
        catch (Exception) { model.Image = null; }
    }

    [RelayCommand]
    private async Task PickImageAsync()
    {
        var e = Editing;
        if (e is null) return;
        // Images attach to a saved product, so a new product without an id must be saved first.
        if (e.Id is not { } id) { Message = Resources.Strings.Img_SaveFirst; return; }
        if (!CanWrite) { Message = Resources.Strings.Lic_ReadOnly; return; }
        var picked = await Ctx.Dialogs.PickImageFileAsync();
        if (picked is null) return;
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(picked); }
        catch (Exception) { Message = Resources.Strings.Img_Unreadable; return; }
        await UploadImageAsync(e, id, bytes);
    }

    internal async Task<bool> UploadImageAsync(ProductEditModel e, Guid id, byte[] raw)
    {
        // Shrinking runs on the thread pool. A null result is then checked with Sniff: an
        // unrecognised format gives the unreadable message, otherwise too-large.
        var shrunk = await Task.Run(() => ProductImageShrinker.Shrink(raw));
        if (shrunk is null)
        {
            Message = ProductImageShrinker.Sniff(raw) is null ? Resources.Strings.Img_Unreadable : Resources.Strings.Img_TooLarge;
            return false;
        }
        var request = new ProductImageUploadRequest { ContentType = shrunk.ContentType, Base64 = Convert.ToBase64String(shrunk.Bytes) };
        ProductDto? updated = null;
        if (!await Run(async ct => updated = await Ctx.Api.UploadProductImageAsync(id, request, ct)) || updated is null) return false;
        e.ImageUrl = updated.ImageUrl;
        e.Image = ProductImageShrinker.Load(shrunk.Bytes, 160);
        // The size is shown in kilobytes, rounded up: 1025 bytes shows as 2.
        Message = string.Format(Resources.Strings.Img_Uploaded, (shrunk.Bytes.Length + 1023) / 1024);
        Replace(updated);
        return true;
    }

    [RelayCommand]
    private async Task RemoveImageAsync()
    {
        // Acts only when the editor is open, the product has an image and it has an id.
        if (Editing is not { ImageUrl: not null } e || e.Id is not { } id) return;
        if (!CanWrite) { Message = Resources.Strings.Lic_ReadOnly; return; }
        if (await Run(ct => Ctx.Api.DeleteProductImageAsync(id, ct)))
        {
            e.ImageUrl = null;
            e.Image = null;
            Message = Resources.Strings.Img_Removed;
        }
    }
}
