/*
 * Resolves an invoice's supplier text to a supplier id by trimmed, case-insensitive exact name
 * match against the loaded catalog. If nothing matches, it creates the supplier through the API
 * when allowed, and otherwise returns the name unsaved.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Fatura belgesindeki tedarikçi metnini tedarikçi kaydına çözer / gerekirse oluşturur.
/// Eşleşme isim üzerinden (büyük/küçük harf duyarsız, tam eşleşme).
/// </summary>
internal static class StockSupplierPicker
{
    public static async Task<(Guid? Id, string? NewName)> ResolveAsync(
        PageContext ctx, StockAccess access, StockCatalog catalog, string? text, CancellationToken ct)
    {
        var name = text?.Trim();
        if (string.IsNullOrEmpty(name)) return (null, null);

        var match = catalog.Suppliers.FirstOrDefault(s =>
            string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (match is not null) return (match.Id, null);

        // Without definition-edit rights, no record is created: the trimmed name comes back as
        // NewName with a null id.
        if (!access.CanEditDefinitions) return (null, name);

        var created = await ctx.Api.SaveSupplierAsync(null,
            new SupplierRequest { Name = name, IsActive = true }, ct);
        // Adding the new supplier to the cached list lets a later call with the same name match it
        // instead of creating it again.
        catalog.Suppliers.Add(created);
        return (created.Id, null);
    }
}
