/*
 * Creates or edits set menus and holds shared helpers for pre-order handling. SaveSetMenuAsync
 * checks permission, loads every referenced product with its portions in one query and validates
 * each item before any entity is added or changed. Only then does it build the new menu or update
 * the tracked existing one, save, and map the result using the products already loaded. The
 * remaining helpers load reservation settings with a default fallback and run ticket printing so
 * that print failures are logged rather than thrown, while cancellation still propagates.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using DomainException = Galvotec.Pos.Core.Common.DomainException;
using NotFoundException = Galvotec.Pos.Core.Common.NotFoundException;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Kiosk-ით ჯავშანთან ერთად დაფიქსირებული წინასწარი შეკვეთების შესრულება.
/// </summary>
public sealed partial class PreOrderService
{
    // ───────── set menu ─────────

    /// <summary>პროდუქტები (პორციებით) Id-ის მიხედვით.</summary>
    private async Task<Dictionary<Guid, Product>> LoadProductsAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Duplicate product ids collapse here, and the materialized list lets the Contains filter
        // become a single SQL IN query.
        var list = ids.Distinct().ToList();
        return await _db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Where(p => list.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
    }

    /// <summary>
    /// Set menu save — used for both the new (id == null) and edit (id given) flows.
    /// </summary>
    public async Task<SetMenuDto> SaveSetMenuAsync(Guid? id, SetMenuRequest r, CancellationToken ct)
    {
        var op = await _contexts.CreateAsync(id is null ? "Create" : "Update", false, ct);
        op.Require(Permission.ManageMenu);
        // Products exist (the portion may be a product's — validate when given)
        var pr = await LoadProductsAsync(r.Items.Select(i => i.ProductId), ct);
        // All items are validated before anything is added or changed, so one bad item throws and
        // nothing is saved.
        foreach (var i in r.Items)
        {
            Product p = pr.GetValueOrDefault(i.ProductId) ?? throw new NotFoundException("პროდუქტი", i.ProductId);
            // A portion is optional; when given it must be one of this product's own portions.
            if (i.PortionId is { } pid && p.Portions.All(x => x.Id != pid))
                throw new DomainException("სერვინგი არ ეკუთვნის ამ პროდუქტს");
        }
        var items = r.Items.Select(i => new SetMenuItem(i.ProductId, i.PortionId, i.Quantity)).ToList();
        SetMenu m;

        if (id is null)
        {
            // IsActive from the request is not passed on creation, only on update.
            m = new SetMenu(r.Name, r.PerPersonPrice, items, op.Now);
            _db.SetMenus.Add(m);
        }
        else
        {
            // Loaded with tracking, so the changes made by Update are written by the
            // SaveChangesAsync below.
            SetMenu? e = await _db.SetMenus.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == id, ct);
            if (e is null) throw new NotFoundException("სტუმრის მენიუ", id);
            m = e;
            m.Update(r.Name, r.PerPersonPrice, r.IsActive, items);
        }

        await _db.SaveChangesAsync(ct);
        // Reuses the product dictionary from validation instead of querying again.
        return ToDto(m, pr);
    }

    /// <summary>
    /// When no settings row exists, defaults are used.
    /// </summary>
    private async Task<ReservationSettings> LoadSettingsAsync(CancellationToken ct)
        => (await _db.ReservationSettings.AsNoTracking().FirstOrDefaultAsync(ct)) ?? ReservationSettings.Defaults();

    internal static async Task ReprintTicketAsync(IPrintGateway? printer, PreOrderTicket oldTicket, PreOrderTicketKind kind,
        string? notice, CancellationToken ct, ILogger? logger)
    {
        if (printer is null) return;
        try
        {
            // The with-expression sends a copy with the new kind and notice and IsPrep cleared,
            // leaving oldTicket unchanged.
            await printer.PrintPreOrderTicketAsync(oldTicket with { IsPrep = false, Kind = kind, Notice = notice }, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger?.LogWarning(e, "Pre-order ticket reprint failed");
        }
    }

    /// <summary>
    /// Same print-failure policy as ReprintTicketAsync, using this service's own logger.
    /// </summary>
    private async Task SafePrintAsync(Func<Task> print)
    {
        try
        {
            await print();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Pre-order print failed");
        }
    }
}
