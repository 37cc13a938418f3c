/*
 * Serves CSV import under /api/v1/import in three steps: template download, a preview that writes
 * nothing, and apply. Every route needs ManageSettings or ManageFloor and runs ValidationFilter,
 * and apply also needs the Manage license capability. Each handler first turns the {kind} segment
 * into an ImportKind through Parse, which also checks licensing, so an unknown or unlicensed kind
 * fails before ImportService is called.
 */
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Import;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Infrastructure;

namespace Galvotec.Pos.Server.Endpoints;

public static class ImportEndpoints
{
    public static void MapImportEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/import").WithTags("İçe aktarma").AddEndpointFilter<ValidationFilter>()
            .RequireAnyPermission(Permission.ManageSettings, Permission.ManageFloor);

        // Both the CSV bytes and the download file name come from ImportService for the parsed
        // kind.
        g.MapGet("/{kind}/template", (string kind, ServerLicense license) =>
        {
            var parsed = Parse(kind, license);
            return Results.File(ImportService.Template(parsed),
                "text/csv; charset=utf-8", ImportService.TemplateFileName(parsed));
        }).WithSummary("CSV şablonu (UTF-8 BOM, ';' ayraç; # ile başlayan örnek satırlar okunmaz).");

        // Parse runs while the arguments are evaluated, so a bad kind throws before PreviewAsync
        // starts.
        g.MapPost("/{kind}/preview", (string kind, ImportFileRequest r, ImportService s, ServerLicense license, CancellationToken ct) =>
            s.PreviewAsync(Parse(kind, license), r, ct))
            .WithSummary("Önizleme: eklenecek / güncellenecek / değişmeyecek / hatalı satırlar (hiçbir şey yazılmaz).");

        // Only apply carries the license-capability requirement, so templates and previews still
        // work without it.
        g.MapPost("/{kind}/apply", (string kind, ImportFileRequest r, ImportService s, ServerLicense license, CancellationToken ct) =>
            s.ApplyAsync(Parse(kind, license), r, ct))
            .RequireLicenseCapability(LicenseCapability.Manage)
            .WithSummary("Uygula (tek işlem; hatalı satır varsa skipErrors=true olmadan hiçbir şey yazılmaz; denetim kaydı).");
    }

    /// <summary>Bilinmeyen tür bulunamadı hatası verir; ürün dışındaki türler Stok modülünü,
    /// reçeteler ayrıca reçete maliyeti lisansını ister.</summary>
    private static ImportKind Parse(string segment, ServerLicense license)
    {
        // An unknown segment, for example "/api/v1/import/foo/template", throws here, so Parse
        // never returns an unchecked kind.
        if (!ImportKinds.TryParse(segment, out var kind)) throw new NotFoundException("İçe aktarma türü", segment);
        // For Recipes, both checks run in order, Inventory first and then recipe cost, while
        // Products skips both.
        if (kind != ImportKind.Products) license.RequireModule(LicenseModule.Inventory);
        if (kind == ImportKind.Recipes) license.RequireRecipeCost();
        return kind;
    }
}
