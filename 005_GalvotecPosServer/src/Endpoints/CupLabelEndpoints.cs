/*
 * Maps the HTTP endpoints for cup labels: reading and saving settings, the runtime state, test
 * prints, reprints and an order's customer name or number. Each handler resolves its services per
 * request and hands the work to the settings store, the label service or the order service. The
 * save, test and reprint handlers first build an operation context and check a permission. The
 * settings read, the runtime read and the customer-label patch do neither here.
 */
using Galvotec.Pos.Contracts.Printing;

namespace Galvotec.Pos.Server.Endpoints;

public static class CupLabelEndpoints
{
    /// <summary>Etiket/bardak ayarları ve adisyona isim/numara. Özel yazıcı ayarlarıyla karıştırılmamalı.</summary>
    public static IEndpointRouteBuilder MapCupLabelEndpoints(this IEndpointRouteBuilder app)
    {
        // okuma: etiket sistemi açık mı bilgisi sipariş terminallerine de gerek
        app.MapGet("/api/printing/cup-label/settings", static (Galvotec.Pos.Data.PosDbContext db,
                Galvotec.Pos.Server.Integration.Printing.CupLabelSettingsStore store, CancellationToken ct)
            => store.GetAsync(db, ct));
        // The store also gets the printing host's current settings, plus the time and user name
        // from the operation context.
        app.MapPut("/api/printing/cup-label/settings", static async (CupLabelSettingsDto r,
                Galvotec.Pos.Data.PosDbContext db, Galvotec.Pos.Server.Security.OpContextFactory f,
                Galvotec.Pos.Server.Integration.Printing.CupLabelSettingsStore store,
                Galvotec.Pos.Server.Integration.Printing.PrintingHost host, CancellationToken ct) =>
            {
                var cx = await f.CreateAsync("printing.cup-label", false, ct); cx.Require(Permission.ManageSettings);
                return await store.SaveAsync(db, r, host.Settings, cx.Now, cx.UserName, ct);
            });
        // The runtime state is read without a permission check, like the settings read.
        app.MapGet("/api/printing/cup-label/runtime", static (Galvotec.Pos.Data.PosDbContext db,
                    Galvotec.Pos.Server.Integration.Printing.CupLabelService labels, CancellationToken ct)
                => labels.RuntimeAsync(db, ct));
        // "Test Yazdır": girilmiş ayarları yazıcıya yollar
        app.MapPost("/api/printing/cup-label/test", static async (CupLabelTestRequest r,
                Galvotec.Pos.Server.Security.OpContextFactory f,
                Galvotec.Pos.Server.Integration.Printing.CupLabelService labels, CancellationToken ct) =>
            {
                var cx = await f.CreateAsync("printing.cup-label.test", false, ct); cx.Require(Permission.ManageSettings);
                // The test prints with the settings in the request body, not the stored ones, so
                // unsaved values can be tried. The service result is mapped to a DTO before it is
                // returned.
                return Galvotec.Pos.Server.Integration.Printing.PrintingSettingsMapper.ToDto(await labels.PrintTestAsync(r.Settings, ct));
            });

        // siparişe isim/numara etiketi: sipariş açılışta, hazır sayfasında sonradan değiştirilebilir
        app.MapPatch("/api/v1/orders/{id:guid}/customer-label", static (Guid id, SetCustomerLabelRequest r,
                    Galvotec.Pos.Server.Services.OrderService s, CancellationToken ct)
                => s.SetCustomerLabelAsync(id, r, ct));

        // bardak / hazırlanan ürün etiketi yeniden bas
        app.MapPost("/api/orders/{id:guid}/cup-labels/reprint", static async (Guid id, CupLabelReprintRequest r,
                Galvotec.Pos.Server.Security.OpContextFactory f,
                Galvotec.Pos.Server.Integration.Printing.CupLabelService labels, CancellationToken ct) =>
            {
                var cx = await f.CreateAsync("order.cup-label-reprint", false, ct);
                // Reprints are gated by OrderCreate, unlike the settings and test endpoints, which
                // need ManageSettings.
                cx.Require(Permission.OrderCreate);
                // The order id comes from the route and the line id from the body. The service
                // result is wrapped in CupLabelReprintResult.
                return new CupLabelReprintResult(await labels.ReprintAsync(id, r.LineId, ct));
            });
        // Returns the same builder so that mapping calls can be chained.
        return app;
    }
}
