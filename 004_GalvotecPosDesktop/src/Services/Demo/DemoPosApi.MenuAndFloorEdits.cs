using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Services.Api;
namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Sunum/demo modu: gerçek sunucuya bağlanmadan her şeyi bellek içinde çalıştırır.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>QR kartları basıldı mı?</summary>
    public bool QrCardsPrinted { get => _qrCardsPrinted; set => _qrCardsPrinted = value; }

    // QR canlı kabul edilir: QR menü açık ya da kartlar basılmış.
    private bool QrLive => QrCardsPrinted || _qrMenuSettings.Enabled;

    public Task<AreaDto> CopyAreaAsync(Guid areaId, CopyAreaRequest r, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            return Idem(idem, () =>
            {
                if (!_demoAreas.TryGetValue(areaId, out var src) || !src.IsActive)
                    throw Err(U.Err_NotFound, U.Off_AreaNotFound, System.Net.HttpStatusCode.NotFound);
                var srcTables = _tables.Values.Where(t => t.AreaId == areaId && t.IsActive)
                    .OrderBy(t => t.SortOrder).ToList();
                var area = Area(r.Name.Trim(),
                                (_demoAreas.Values.Where(x => x.IsActive).Select(x => x.SortOrder).DefaultIfEmpty(-1).Max()) + 1);
                // The service charge is carried over from the source area; other area settings
                // come from the new defaults.
                _demoAreas[area.Id] = area with { ServiceChargePercent = src.ServiceChargePercent };
                for (int i = 0; i < srcTables.Count; i++)
                    AddTable(area.Id, FloorTemplates.TableName(r.Prefix, i + 1), i + 1, srcTables[i].Capacity);
                return Clone(_demoAreas[area.Id]);
            });
        });

    public Task DeleteAreaAsync(Guid areaId, bool confirm = false, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            if (!_demoAreas.TryGetValue(areaId, out var a)) throw Err(U.Err_NotFound, U.Off_AreaNotFound, System.Net.HttpStatusCode.NotFound);
            var tables = _tables.Values.Where(t => t.AreaId == areaId && t.IsActive).ToList();
            // Open orders block deletion before the QR check, so confirm cannot override an active
            // order.
            if (tables.Any(HasOpenOrder)) throw Err(U.Err_ActiveOrderExists, U.Off_AreaActiveOrder, System.Net.HttpStatusCode.Conflict);
            // While QR is live, deleting an area that still has tables needs explicit confirmation
            // because printed cards would point to removed tables; an empty area needs none.
            if (tables.Count > 0 && !confirm && QrLive) throw Err(U.Err_QrCardsInvalidating, U.Off_QrCardsInvalidating, System.Net.HttpStatusCode.Conflict);
            // Deletion is a soft delete: tables and area are only marked inactive.
            foreach (var t in tables) t.IsActive = false;
            _demoAreas[areaId] = a with { IsActive = false };
        });

    public Task DeleteTableAsync(Guid tableId, bool confirm = false, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            if (!_tables.TryGetValue(tableId, out var t)) throw Err(U.Err_NotFound, U.Off_TableNotFound, System.Net.HttpStatusCode.NotFound);
            if (HasOpenOrder(t)) throw Err(U.Err_ActiveOrderExists, U.Off_TableActiveOrder, System.Net.HttpStatusCode.Conflict);
            if (!confirm && QrLive) throw Err(U.Err_QrCardsInvalidating, U.Off_QrCardsInvalidating, System.Net.HttpStatusCode.Conflict);
            // A deleted table is dropped from the passive set so it no longer shows as a
            // reactivatable passive table.
            t.IsActive = false; _passiveTables.Remove(tableId);
        });

    // Pasife Al: açık siparişi olmayan masayı pasife alır; QR onayı istemez.
    public Task<TableDto> DeactivateTableAsync(Guid tableId, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            if (!_tables.TryGetValue(tableId, out var t)) throw Err(U.Err_NotFound, U.Off_TableNotFound, System.Net.HttpStatusCode.NotFound);
            if (HasOpenOrder(t)) throw Err(U.Err_ActiveOrderExists, U.Off_TableActiveOrder, System.Net.HttpStatusCode.Conflict);
            // Deactivation records the table in the passive set; unlike deletion it never asks for
            // QR confirmation.
            t.IsActive = false; _passiveTables.Add(tableId);
            return Clone(t);
        });

    public Task<TableDto> ActivateTableAsync(Guid tableId, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            if (!_tables.TryGetValue(tableId, out var t)) throw Err(U.Err_NotFound, U.Off_TableNotFound, System.Net.HttpStatusCode.NotFound);
            // A table cannot be reactivated while its area is missing or inactive.
            if (!_demoAreas.TryGetValue(t.AreaId, out var a) || !a.IsActive) throw Err(U.Err_NotFound, U.Off_AreaNotFound, System.Net.HttpStatusCode.NotFound);
            t.IsActive = true; _passiveTables.Remove(tableId);
            return Clone(t);
        });

    public Task<IReadOnlyList<TableDto>> GetPassiveTablesAsync(CancellationToken ct = default) =>
        Run(PassiveTableList);

    // ===== Toplu Menü (varsayılan KDV: %10'a en yakın aktif oran) =====
    public Task<MenuBulkResultDto> ApplyMenuBulkAsync(MenuBulkRequest r, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            return Idem(idem, () =>
            {
                // The default tax is the active rate closest to 10 percent; with rates 8 and 18 it
                // picks 8. First throws if no tax rate is active.
                var tax = _taxRates.Values.Where(t => t.IsActive).OrderBy(t => Math.Abs(t.RatePercent - 10)).First();
                int cats = 0, added = 0, skipped = 0;
                foreach (var rc in r.Categories)
                {
                    // An existing category is matched by trimmed name ignoring case, and
                    // reactivated if it was inactive, so a repeated import reuses it instead of
                    // creating a second one.
                    var cat = _categories.Values.FirstOrDefault(c => string.Equals(c.Name, rc.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
                    if (cat is null)
                    {
                        cat = new CategoryDto(Guid.NewGuid(), rc.Name.Trim(),
                            (_categories.Values.Select(c => c.SortOrder).DefaultIfEmpty(-1).Max()) + 1,
                            rc.Color, rc.KitchenStation, true, null);
                        _categories[cat.Id] = cat; cats++;
                    }
                    else if (!cat.IsActive) _categories[cat.Id] = cat with { IsActive = true };
                    var existing = _products.Values.Where(p => p.CategoryId == cat.Id).Select(p => p.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
                    // New products are appended after the highest sort order already in the
                    // category; an empty category starts at 0.
                    var sort = _products.Values.Where(p => p.CategoryId == cat.Id).Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1;
                    foreach (var pr in rc.Products)
                    {
                        // Names are compared trimmed and case-insensitively against the category's
                        // existing products, including inactive ones, and against earlier entries
                        // in the same request, so duplicates are counted as skipped rather than
                        // added.
                        if (!existing.Add(pr.Name.Trim())) { skipped++; continue; }
                        var pid = Guid.NewGuid();
                        _products[pid] = new ProductDto(pid, cat.Id, pr.Name.Trim(), null, pr.Price, tax.Id, tax.RatePercent,
                            null, null, cat.KitchenStation, false, sort++, true,
                            Array.Empty<PortionDto>(), Array.Empty<Guid>(), null, null, null, null, null,
                            ProductSaleUnit.Piece, null, null, null);
                        added++;
                    }
                }
                Emit();
                return new MenuBulkResultDto(cats, added, skipped);
            });
        });

    public Task ReorderCategoriesAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            // Positions follow the order of the given ids; unknown ids are ignored and items not
            // listed keep their old sort order.
            for (int i = 0; i < ids.Count; i++)
                if (_categories.TryGetValue(ids[i], out var c)) _categories[c.Id] = c with { SortOrder = i };
            Emit();
        });

    public Task ReorderProductsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            for (int i = 0; i < ids.Count; i++)
                if (_products.TryGetValue(ids[i], out var p)) _products[p.Id] = p with { SortOrder = i };
            Emit();
        });

    public Task<PriceChangeResultDto> ChangePricesAsync(PriceChangeRequest r, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() => ChangePrices(r, idem));
#if false // written against another PriceChangeRequest (Mode, Value); ChangePrices in DemoPosApi.ProductsAndStatements.cs changes the real record
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            return Idem(idem, () =>
            {
                IEnumerable<ProductDto> query = _products.Values.Where(p => p.IsActive);
                if (r.CategoryId is { } cid) query = query.Where(p => p.CategoryId == cid);
                var targets = query.ToList();
                var changed = new List<ChangedPriceDto>();
                foreach (var p in targets)
                {
                    // Percent mode scales the current price, rounds to two decimals with midpoints
                    // away from zero and floors at zero: 12.50 with +10 gives 13.75, and -150
                    // gives 0. Set mode uses the value as given.
                    decimal np = r.Mode == PriceChangeMode.Set
                        ? r.Value
                        : Math.Max(0m, Math.Round(p.Price * (1 + r.Value / 100m), 2, MidpointRounding.AwayFromZero));
                    // Unchanged prices are skipped, so the result lists and counts only products
                    // whose price actually moved, and no change event is emitted when nothing
                    // moved.
                    if (np == p.Price) continue;
                    changed.Add(new ChangedPriceDto(p.Name, p.Price, np));
                    _products[p.Id] = p with { Price = np };
                }
                if (changed.Count > 0) Emit();
                return new PriceChangeResultDto(changed.Count, changed);
            });
        });
#endif

    /// <summary>Ürün herhangi bir siparişte geçiyor mu? (Geçiyorsa silinmez, pasife alınır.)</summary>
    private bool IsReferencedByOrder(Guid id) =>
        _orders.Values.Any(o => o.Items.Any(l => l.Item.Id == id));

    public Task<MenuDeleteResultDto> DeleteProductPermanentAsync(Guid productId, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            if (!_products.TryGetValue(productId, out var p)) throw Err(U.Err_NotFound, U.Off_ProductNotFound, System.Net.HttpStatusCode.NotFound);
            var r = DemoProductHandlers(p);
            Emit();
            return r;
        });

    private MenuDeleteResultDto DemoProductHandlers(ProductDto p)
    {
        // A product that appears in any order line is kept and deactivated instead of removed, so
        // past orders still resolve it; the result counts it as (0 deleted, 1 deactivated).
        if (IsReferencedByOrder(p.Id)) { _products[p.Id] = p with { IsActive = false }; return new(0, 1); }
        _products.Remove(p.Id); return new(1, 0);
    }

    public Task<MenuDeleteResultDto> DeleteCategoryPermanentAsync(Guid categoryId, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            if (!_categories.TryGetValue(categoryId, out var c)) throw Err(U.Err_NotFound, U.Off_CategoryNotFound, System.Net.HttpStatusCode.NotFound);
            int del = 0, dea = 0;
            foreach (var p in _products.Values.Where(p => p.CategoryId == categoryId).ToList())
            { var r = DemoProductHandlers(p); del += r.Deleted; dea += r.Deactivated; }
            // A category is removed only when none of its products survived as deactivated;
            // otherwise it is kept inactive. Either way the category itself counts once, so a
            // category with two unreferenced products and none referenced reports (3, 0).
            if (dea == 0) { _categories.Remove(categoryId); del++; }
            else { _categories[categoryId] = c with { IsActive = false }; dea++; }
            Emit();
            return new MenuDeleteResultDto(del, dea);
        });

    public Task<ModifierGroupProductsResultDto> SetModifierGroupProductsAsync(Guid groupId, ModifierGroupProductsRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageMenu);
            OpenDayGuard();
            if (!_modifierGroups.ContainsKey(groupId)) throw Err(U.Err_NotFound, U.Off_ModifierGroupNotFound, System.Net.HttpStatusCode.NotFound);
            // Duplicate ids collapse in the set, and the whole request fails before any change if
            // one id is not a known product.
            var set = r.ProductIds.ToHashSet();
            if (set.Any(id => !_products.ContainsKey(id))) throw Err(U.Err_NotFound, U.Off_ProductNotFound, System.Net.HttpStatusCode.NotFound);
            int added = 0, removed = 0;
            // The request is the full desired membership: listed products gain the group and every
            // other product loses it. ToList lets the dictionary be updated while looping.
            foreach (var p in _products.Values.ToList())
            {
                var has = p.ModifierGroupIds.Contains(groupId);
                if (set.Contains(p.Id) && !has) { _products[p.Id] = p with { ModifierGroupIds = p.ModifierGroupIds.Append(groupId).ToList() }; added++; }
                else if (!set.Contains(p.Id) && has) { _products[p.Id] = p with { ModifierGroupIds = p.ModifierGroupIds.Where(g => g != groupId).ToList() }; removed++; }
            }
            if (added + removed > 0) Emit();
            // The last count is the number of distinct requested products, not the number changed.
            return new ModifierGroupProductsResultDto(added, removed, set.Count);
        });

    // ===== ANALİZ RAPORLARI (Galvotec.Pos.Contracts.Reports.Executive) =====
    // Yalnız okuma: Idem yok, gün açık kontrolü yok.

    private bool CanSeeOtherCashFlow() =>
        _roles[CurrentUser().RoleId].Permissions.Contains(Permission.ViewReports);

    private void RequireCashReportAccess()
    {
        var perms = _roles[CurrentUser().RoleId].Permissions;
        // Any one of these four permissions grants access to cash reports; narrowing to the user's
        // own data is done separately.
        if (!perms.Contains(Permission.ViewReports) && !perms.Contains(Permission.OpenShift)
            && !perms.Contains(Permission.CloseShift) && !perms.Contains(Permission.ViewReports))
            throw Err(U.Err_Forbidden, U.Off_CashReportForbidden, System.Net.HttpStatusCode.Forbidden);
    }

    // Başkalarının kasasını göremeyen kullanıcı yalnız kendi kasasına daraltılır.
    private Guid? ResolveCashUserFilter(Guid? userId)
    {
        // Users with analytics permission see the requested filter as is, where null means all
        // users; others are always narrowed to their own id, and asking for anyone else is
        // refused.
        if (CanSeeOtherCashFlow()) return userId;
        var own = CurrentUser().Id;
        if (userId is { } requested && requested != own)
            throw Err(U.Err_Forbidden, U.Off_OthersCashForbidden, System.Net.HttpStatusCode.Forbidden);
        return own;
    }

    public Task<TableReportDto> GetExecTablesAsync(ExecReportFilter filter, string sort = "revenue",
        int page = 1, int pageSize = 50, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ViewReports);
            ValidateExecRange(filter);
            return Analytics().GetTables(filter, sort, page, pageSize);
        });

    public Task<DensityReportDto> GetExecDensityAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ViewReports);
            ValidateExecRange(filter);
            return Analytics().GetDensity(filter, _execReportSettings.Staffing);
        });

    public Task<CashReportDto> GetExecCashAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireCashReportAccess();
            ValidateExecRange(filter);
            return Analytics().GetCash(filter, ResolveCashUserFilter(filter.UserId), CanSeeOtherCashFlow(),
                                      _execReportSettings.CashDifferenceThreshold);
        });

    public Task<CashSessionDetailDto> GetExecCashSessionAsync(Guid id,
        CancellationToken ct = default) =>
        Run(() =>
        {
            RequireCashReportAccess();
            // Önce oturum bulunur, sonra açan kullanıcıya göre erişim denetlenir.
            var detail = Analytics().GetCashSession(id, _execReportSettings.CashDifferenceThreshold) ?? throw Err(U.Err_NotFound, U.Off_CashSessionNotFound, System.Net.HttpStatusCode.NotFound);
            // The session is looked up first, so a missing session yields not found even for users
            // who could not see it; the return value is unused, the call only enforces access.
            ResolveCashUserFilter(detail.Session.OpenedByUserId);
            return detail;
        });

    public Task<CashStatementDto> GetExecCashStatementAsync(Guid userId, DateOnly from, DateOnly to,
        CancellationToken ct = default) =>
        Run(() =>
        {
            RequireCashReportAccess();
            // Önce erişim denetimi, sonra tarih aralığı doğrulaması.
            ResolveCashUserFilter(userId);
            ValidateExecRange(new ExecReportFilter { From = from, To = to });
            return Analytics().GetCashStatement(userId, from, to);
        });

    public Task<ExecReportSettingsDto> GetExecReportSettingsAsync(CancellationToken ct = default) =>
        Run(CurrentExecSettings);
}
