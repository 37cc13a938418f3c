/*
 * Manages delivery couriers in the database: listing, reading, creating, updating, deactivating,
 * replacing the whole set, and checking that a courier is active. Names are compared without case
 * under Turkish culture rules for uniqueness, sorting and matching. Listing, creating and bulk
 * replacing first import a legacy JSON courier list from an integration setting row and then
 * delete that row, so later calls find no row and return early. Every public method except
 * ListAsync, RequireActiveAsync and ToDto builds an operation context and requires the ManageMenu
 * permission before touching data.
 */
using System.Globalization;
using System.Text.Json;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed class CourierService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly StringComparer NameComparer = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);

    private readonly PosDbContext _db;
    private readonly OpContextFactory _contexts;
    private readonly TimeProvider _time;

    public CourierService(PosDbContext db, OpContextFactory contexts, TimeProvider time)
    {
        _db = db;
        _contexts = contexts;
        _time = time;
    }

    public async Task<IReadOnlyList<DeliveryCourierDto>> ListAsync(bool includeInactive, CancellationToken ct)
    {
        // Runs the legacy import first so imported couriers already appear in this result.
        await MigrateLegacyAsync(ct);
        IQueryable<Courier> query = _db.Couriers.AsNoTracking();
        if (!includeInactive)
        {
            query = query.Where(c => c.IsActive);
        }

        List<Courier> rows = await query.ToListAsync(ct);
        // Sorting happens in memory because the culture comparer cannot be translated to SQL;
        // descending on a bool puts active couriers before inactive ones.
        return rows
            .OrderByDescending(c => c.IsActive)
            .ThenBy(c => c.Name, NameComparer)
            .Select(ToDto)
            .ToList();
    }

    public async Task<DeliveryCourierDetailDto> GetAsync(Guid id, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("delivery.couriers.read", false, ct);
        ctx.Require(Permission.ManageMenu);
        Courier c = await _db.Couriers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(typeof(Courier).Name, id);
        return await ToDetailAsync(c, ct);
    }

    public async Task<DeliveryCourierDetailDto> CreateAsync(CourierRequest r, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("delivery.couriers.write", false, ct);
        ctx.Require(Permission.ManageMenu);
        await MigrateLegacyAsync(ct);
        // Checks against all couriers, inactive ones included, so a deactivated courier's name
        // stays taken.
        await EnsureUniqueNameAsync(r.Name, exceptId: null, ct);
        var c = new Courier(r.Name, r.Phone, r.VehicleType, ctx.Now);
        // The constructor yields an active courier, so only an inactive request needs this extra
        // step.
        if (!r.IsActive)
        {
            c.SetActive(false, ctx.Now);
        }

        _db.Couriers.Add(c);
        await _db.SaveChangesAsync(ct);
        return await ToDetailAsync(c, ct);
    }

    public async Task<DeliveryCourierDetailDto> UpdateAsync(Guid id, CourierRequest r, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("delivery.couriers.write", false, ct);
        ctx.Require(Permission.ManageMenu);
        // Loaded with tracking so the changes made by Update are written by SaveChangesAsync.
        Courier c = await _db.Couriers.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(typeof(Courier).Name, id);
        // Passing this courier's id skips its own row, so saving with an unchanged name does not
        // fail.
        await EnsureUniqueNameAsync(r.Name, exceptId: id, ct);
        c.Update(r.Name, r.Phone, r.VehicleType, r.IsActive, ctx.Now);
        await _db.SaveChangesAsync(ct);
        return await ToDetailAsync(c, ct);
    }

    public async Task DeactivateAsync(Guid id, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("delivery.couriers.write", false, ct);
        ctx.Require(Permission.ManageMenu);
        Courier c = await _db.Couriers.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(typeof(Courier).Name, id);
        c.SetActive(false, ctx.Now);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<DeliveryCourierDto>> UpsertAllAsync(UpsertDeliveryCouriersRequest request, CancellationToken ct)
    {
        // This operation is named by the legacy setting key rather than the
        // delivery.couriers.write name the other writes use.
        OpContext ctx = await _contexts.CreateAsync(IntegrationSetting.DeliveryCouriers, false, ct);
        ctx.Require(Permission.ManageMenu);
        await MigrateLegacyAsync(ct);

        // Names are trimmed and blank entries dropped before any matching.
        List<(string Name, bool IsActive)> wanted = request.Couriers
            .Select(c => (Name: c.Name.Trim(), c.IsActive))
            .Where(c => c.Name.Length > 0)
            .ToList();

        // Two entries that differ only in case, such as "Ali" and "ali", count as a duplicate and
        // reject the whole request.
        if (wanted.GroupBy(c => c.Name, NameComparer).Any(g => g.Count() > 1))
        {
            throw new DomainException("courier_already_exists");
        }

        // Tracked rows are loaded in full so matching can use the culture comparer in memory.
        List<Courier> rows = await _db.Couriers.ToListAsync(ct);
        foreach (var (name, active) in wanted)
        {
            Courier? row = rows.FirstOrDefault(x => NameComparer.Equals(x.Name, name));
            if (row is null)
            {
                _db.Couriers.Add(active ? new Courier(name, null, CourierVehicleType.Motorcycle, ctx.Now) : CreateInactive(name, ctx.Now));
                continue;
            }

            // A matched row keeps its vehicle type, but its phone is set to null.
            row.Update(name, null, row.VehicleType, active, ctx.Now);
        }

        // Any stored courier whose name is missing from the request is deleted, so an empty
        // request removes every courier; rows added in the loop above are not in rows and are not
        // touched.
        _db.Couriers.RemoveRange(rows.Where(x => wanted.All(w => !NameComparer.Equals(w.Name, x.Name))));
        await _db.SaveChangesAsync(ct);
        // Returns the full list with inactive couriers included.
        return await ListAsync(includeInactive: true, ct);
    }

    public async Task<Courier> RequireActiveAsync(Guid id, CancellationToken ct)
    {
        // A missing id and an inactive courier both give the same courier_inactive error.
        Courier? c = await _db.Couriers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.IsActive, ct);
        return c ?? throw new DomainException("courier_inactive");
    }

    private static Courier CreateInactive(string name, DateTimeOffset now)
    {
        Courier d = new(name, null, CourierVehicleType.Motorcycle, now);
        d.SetActive(false, now);
        return d;
    }

    private async Task EnsureUniqueNameAsync(string name, Guid? exceptId, CancellationToken ct)
    {
        string trimmed = name.Trim();
        // All other couriers' names are loaded because the culture comparison cannot run in the
        // database query.
        List<string> existing = await _db.Couriers.AsNoTracking().Where(x => exceptId == null || x.Id != exceptId).Select(x => x.Name).ToListAsync(ct);
        if (existing.Any(n => NameComparer.Equals(n, trimmed)))
        {
            throw new RequestValidationException(new Dictionary<string, string[]> { ["name"] = ["Bu adla bir kurye zaten var."] });
        }
    }

    private async Task<DeliveryCourierDetailDto> ToDetailAsync(Courier courier, CancellationToken ct)
    {
        // Open orders are those assigned to this courier whose status is not Delivered, Cancelled
        // or Rejected.
        int openOrders = await _db.ChannelOrders.AsNoTracking()
            .CountAsync(x => x.CourierId == courier.Id &&
                             x.Status != ChannelOrderStatus.Delivered &&
                             x.Status != ChannelOrderStatus.Cancelled &&
                             x.Status != ChannelOrderStatus.Rejected, ct);
        return new DeliveryCourierDetailDto(courier.Id, courier.Name, courier.Phone, courier.VehicleType, courier.IsActive, courier.CreatedAt, courier.UpdatedAt, openOrders);
    }

    /// <summary>
    /// The list form carries a masked phone and falls back to the creation time when the courier
    /// was never updated.
    /// </summary>
    public static DeliveryCourierDto ToDto(Courier c) =>
        new(c.Name, c.IsActive, c.Id, Courier.Mask(c.Phone), c.VehicleType, c.UpdatedAt ?? c.CreatedAt);

    private async Task MigrateLegacyAsync(CancellationToken ct)
    {
        IntegrationSetting? row = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == IntegrationSetting.DeliveryCouriers, ct);
        if (row is null)
        {
            return;
        }

        List<DeliveryCourierDto>? fromRow;
        try
        {
            // Unreadable JSON is treated as an empty list, and the setting row is still deleted
            // below.
            fromRow = JsonSerializer.Deserialize<List<DeliveryCourierDto>>(row.ValueJson, JsonOptions);
        }
        catch (JsonException)
        {
            fromRow = null;
        }

        // Existing names are loaded into a culture-aware set so imports skip couriers that already
        // exist.
        HashSet<string> existing = (await _db.Couriers.AsNoTracking().Select(x => x.Name).ToListAsync(ct)).ToHashSet(NameComparer);
        DateTimeOffset now = _time.GetUtcNow();
        foreach (DeliveryCourierDto c in fromRow ?? new List<DeliveryCourierDto>())
        {
            // Adding to the set also records names imported in this loop, so a name repeated in
            // the legacy list is added once.
            if (string.IsNullOrWhiteSpace(c.Name) || !existing.Add(c.Name.Trim()))
            {
                continue;
            }

            _db.Couriers.Add(c.IsActive ? new Courier(c.Name, null, CourierVehicleType.Motorcycle, now) : CreateInactive(c.Name, now));
        }

        // Removing the setting row and inserting the imported couriers happen in one
        // SaveChangesAsync call.
        _db.IntegrationSettings.Remove(row);
        await _db.SaveChangesAsync(ct);
    }
}
