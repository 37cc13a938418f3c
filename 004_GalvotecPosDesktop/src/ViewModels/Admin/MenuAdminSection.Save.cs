/*
 * Validates the product edit form, turns it into a ProductRequest and saves it through the API.
 * SaveAsync checks the form in a fixed order: name, category, portions, price, tax rate, scale
 * code, then channel prices. The first failing check sets Error and returns false, so the user
 * sees one message at a time. On success it clears the editor, refreshes the lists and may switch
 * to the saved product's category. PastePreviewRow turns an import engine row or a rejected pasted
 * line into a display row with text and a style tag.
 */
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuAdminSection : AdminSection
{
    /// <summary>Ürünü Kaydet.</summary>
    [RelayCommand]
    private async Task<bool> SaveAsync()
    {
        var form = Editing;
        // A missing form or a failed Guard ends the save with false, and no message is set here.
        if (form is null || !Guard())
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(form.Name))
        {
            Error = "Ürün adını yazın.";
            return false;
        }

        if (form.Category is null)
        {
            Error = "Önce bir kategori ekleyin (ör. İçecekler).";
            return false;
        }

        // A null result means the portion rows are invalid, and hint carries the reason. An empty
        // list means the product has no portions.
        var portions = ProductEditRules.Portions(form.PortionRows, out var hint);

        if (portions is null)
        {
            Error = hint;
            return false;
        }

        decimal price;

        // A blank price with portions falls back to the first portion's price. For example,
        // portions 85 and 120 with an empty price field save 85. In every other case the typed
        // price must parse and must not be negative.
        if (portions.Count > 0 && string.IsNullOrWhiteSpace(form.Price))
        {
            price = portions[0].Price;
        }
        else if (!Money.TryParse(form.Price, out price) || price < 0)
        {
            Error = "Fiyatı rakamla yazın, örnek: 85 ya da 85,50.";
            return false;
        }

        // KDV: kalemde yoksa kategoriden miras (form hazırlanırken); ikisi de yoksa hata.
        var taxRate = form.TaxRate ?? DefaultTaxRate;

        if (taxRate is null)
        {
            Error = "KDV oranı tanımlı değil. Destek ile görüşün.";
            return false;
        }

        var scalePlu = string.IsNullOrWhiteSpace(form.ScalePlu) ? null : form.ScalePlu.Trim();

        // Rejects codes longer than 6 characters, codes with anything but ASCII digits, and codes
        // made only of zeros. For example, "000" trims to empty and fails, while "0042" passes and
        // is sent unchanged.
        if (scalePlu is not null && (scalePlu.Length > 6 || !scalePlu.All(char.IsAsciiDigit) || scalePlu.TrimStart('0').Length == 0))
        {
            Error = "Terazi ürün kodu yalnız rakam olmalı (en çok 6 hane, 0 olamaz).";
            return false;
        }

        var channelPrices = ChannelRequestsOf(form);

        // A null channel price list is reported with the same price message.
        if (channelPrices is null)
        {
            Error = "Fiyatı rakamla yazın, örnek: 85 ya da 85,50.";
            return false;
        }

        // The form is updated first, so it keeps the parsed portions and the checked modifier
        // groups, whatever the save result.
        form.Portions = portions;
        form.ModifierGroupIds = form.GroupToggles.Where(g => g.IsChecked).Select(g => g.Group.Id).ToList();

        // KitchenStation uses the printer picker's first station when a picker exists. Otherwise
        // an existing product keeps its own station if its category matches the stored product's
        // category. Any other case takes the station from the new category. Stations is sent only
        // when there is a picker.
        var request = new ProductRequest
        {
            SaleUnit = form.IsWeighed ? ProductSaleUnit.Kilogram : ProductSaleUnit.Piece,
            ScalePlu = scalePlu,
            CategoryId = form.Category.Id,
            Name = form.Name.Trim(),
            Description = form.Description,
            Price = price,
            TaxRateId = taxRate.Id,
            Barcode = string.IsNullOrWhiteSpace(form.Barcode) ? null : form.Barcode.Trim(),
            ShortCode = string.IsNullOrWhiteSpace(form.ShortCode) ? null : form.ShortCode.Trim(),
            IsOpenPrice = form.IsOpenPrice,
            IsActive = form.IsActive,
            Portions = form.Portions,
            ModifierGroupIds = form.ModifierGroupIds,
            SortOrder = form.SortOrder,
            ChannelPrices = channelPrices,
            KitchenStation = form.PrinterPicker is { } kp
                ? kp.RequestStations.FirstOrDefault()
                : form is { Id: { } eid, Category: { } pick } &&
                  _allProducts.FirstOrDefault(p => p.Id == eid)?.CategoryId is { } oldCat &&
                  pick.Id == oldCat
                      ? form.KitchenStation
                      : form.Category.KitchenStation,
            Stations = form.PrinterPicker is { } kp2 ? kp2.RequestStations.ToList() : null,
        };

        ProductDto? saved = null;
        // Recorded before the save, so the stock prompt below is offered only for newly created
        // products.
        bool wasNew = form.Id is null;

        // A failed run or a null result keeps the editor open and returns false.
        if (!await Run(async ct =>
        {
            // A null id creates the product, an existing one updates it.
            saved = await Context.Api.SaveProductAsync(form.Id, request, ct);
            Replace(saved);
        }) || saved is null)
        {
            return false;
        }

        // Closing the editor before rebuilding keeps the rebuilt lists from showing the old edit
        // state.
        Editing = null;
        Replace(saved);
        Rebuild();

        // Only while one category is being browsed with no search active does the view jump to the
        // saved product's category. The reference check skips reassigning the category that is
        // already selected.
        if (!ShowAllCategories && SearchIsEmpty)
        {
            var category = Categories.FirstOrDefault(c => c.Id == saved.CategoryId);

            if (category is not null && !ReferenceEquals(category, SelectedCategory))
            {
                SelectedCategory = category;
            }
        }

        Message = $"Kaydedildi: {saved.Name}";

        if (wasNew)
        {
            StockAsk.Ask(saved);
        }

        return true;
    }
}

/// <summary>Metni yapıştır önizlemesindeki bir satır: motorun kararı + durum + açıklama.</summary>
public sealed class PastePreviewRow
{
    public PastePreviewRow(ImportRowDto row)
    {
        Row = row.RowNumber;
        Action = row.Action;
        Name = row.Key;
        // Errors, joined with spaces, take priority over the summary. A null summary gives an
        // empty detail.
        Detail = row.Errors.Count > 0 ? string.Join(" ", row.Errors) : row.Summary ?? string.Empty;
        ActionText = row.Action switch
        {
            ImportRowAction.Add => "Eklenecek",
            ImportRowAction.Update => "Güncellenecek",
            ImportRowAction.Unchanged => "Aynı",
            _ => "Hatalı",
        };
        Tag = row.Action switch
        {
            ImportRowAction.Add => "Success",
            ImportRowAction.Update => "Info",
            ImportRowAction.Unchanged => "Neutral",
            _ => "Error",
        };
    }

    /// <summary>
    /// Always builds an error row from the pasted line's number, name and error text.
    /// </summary>
    public PastePreviewRow(PastedProduct p)
    {
        Row = p.Line;
        Action = ImportRowAction.Error;
        Name = p.Name;
        Detail = p.Error ?? string.Empty;
        ActionText = "Hatalı";
        Tag = "Error";
    }

    public int Row { get; }
    public ImportRowAction Action { get; }
    public string Name { get; }
    public string Detail { get; }
    public string ActionText { get; }
    public string Tag { get; }
}
