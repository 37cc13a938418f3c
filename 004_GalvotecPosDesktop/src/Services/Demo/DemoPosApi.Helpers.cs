using System.Net;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Resources;
using DemoSeedItem = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockItem;
using PromotionWindowDto = Galvotec.Pos.Contracts.Promotions.PromotionScheduleDto;
using DemoSale = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;
using DemoSeedProfile = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoProfile;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// In-process mock for <tt>IPosApi</tt> used by the demo mode.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private FiscalReconciliationRunDto RunFiscalReconciliation()
    {
        DemoUser user = CurrentUser();
        RequirePermission(Permission.ViewReports, null, false);
        if (!DemoPavo)
        {
            // With the fiscal option off, the run comes back with an empty id, zero counts and a
            // not-completed flag, and nothing is stored.
            return new FiscalReconciliationRunDto(Guid.Empty,
                FiscalReconciliationTrigger.Manual, _today, null, DateTimeOffset.Now,
                DateTimeOffset.Now, 0, 0, 0, 0, user.Name, false,
                Strings.DemoFiscalPavoOff, []);
        }
        // A sale qualifies only when it is closed, has a close time, and settled after the
        // previous run's cutoff; with no cutoff, every closed sale qualifies.
        List<DemoSale> candidates = _orders.Values
            .Where(s => s.Status == OrderStatus.Closed && s.ClosedAt is not null
                && (_lastZReportAt is null || s.SettledAt > _lastZReportAt))
            .ToList();
        // Only candidates whose order id is in the preset set become findings, all classed as
        // missing records, so the mismatch count always equals the item count.
        var items = candidates
            .Where(s => _pavoCancelledOrders.Contains(s.OrderId))
            .Select(s => new FiscalReconciliationItemDto(Guid.NewGuid(), s.OrderId,
                s.OrderNo, s.TableName, s.FiscalSaleKey, s.ReceiptNo,
                FiscalReconciliationClass.CancelledOnDevice, BuildBill(s).Total,
                BuildBill(s).Total, Strings.DemoFiscalItemDetail, Strings.DemoFiscalItemAction,
                false, null, null, null, null, null))
            .ToList();
        // Checked equals candidates minus findings; with zero candidates the run still completes
        // and carries the no-candidate message instead of null.
        var run = new FiscalReconciliationRunDto(Guid.NewGuid(),
            FiscalReconciliationTrigger.Manual, _today, _lastZReportAt,
            DateTimeOffset.Now, DateTimeOffset.Now, candidates.Count,
            candidates.Count - items.Count, items.Count, items.Count, user.Name, true,
            candidates.Count == 0 ? Strings.DemoFiscalNoCandidate : null, items);
        // Each successful run is appended to the history; the disabled path above returns without
        // recording anything.
        _reconciliationRuns.Add(run);
        return run;
    }

    /// <summary>
    /// Strips every whitespace character, not only the ends, then upper-cases, so " ab c " becomes
    /// "ABC"; null or blank input gives an empty string.
    /// </summary>
    internal static string NormalizeToken(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? string.Empty
            : new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Voided payments are excluded; a sale with no payments of this type sums to zero.
    /// </summary>
    private static decimal PaidBy(PaymentType type, DemoSale order) =>
        order.Payments.Where(p => !p.IsVoided && p.Type == type).Sum(p => p.Amount);

    private PinRecoveryOptionsDto GetPinRecoveryOptions()
    {
        return new PinRecoveryOptionsDto(DemoRecoveryCloudAvailable, _adminRecoveryCode is not null,
            Strings.DemoPinRecoveryEscalationDemo, null);
    }

    private CloudPinRecoveryStartedDto StartCloudPinRecovery()
    {
        if (!DemoRecoveryCloudAvailable)
            throw Problem("cloud_recovery_unavailable", Strings.DemoCloudRecoveryUnavailable,
                HttpStatusCode.UnprocessableEntity);

        // Replaces any earlier recovery session id, so only the most recently started recovery is
        // tracked.
        _cloudRecoveryRequestId = Guid.NewGuid();
        return new CloudPinRecoveryStartedDto(_cloudRecoveryRequestId.Value,
            "T****z", Strings.DemoCloudCodeSent, true, 6,
            DateTimeOffset.Now.AddMinutes(15), Strings.DemoResendHint,
            Strings.DemoPinRecoveryEscalationDemo);
    }

    /// <summary>
    /// Unlike NormalizeToken, this drops only spaces and hyphens, so "ab-12 cd" becomes "AB12CD"
    /// while tabs and other whitespace are kept.
    /// </summary>
    internal static string NormalizeRecoveryCode(string? value) =>
        new((value ?? string.Empty).ToUpperInvariant().Where(c => c != ' ' && c != '-').ToArray());

    private AdminRecoveryCodeStatusDto GetAdminRecoveryCodeStatus()
    {
        // The second value is reported only while the first is set; otherwise it is forced to
        // null.
        return new AdminRecoveryCodeStatusDto(
            _adminRecoveryCode is not null,
            _adminRecoveryCode is null ? null : _adminRecoveryCodeAt,
            Strings.DemoAdminRecoveryCodeUnavailable);
    }

    /// <summary>
    /// Passes on the admin flag or on the multiroom permission on the role; for a non-admin the
    /// role lookup throws if the role id is absent.
    /// </summary>
    private bool AdminOrUserMulti(DemoUser u) => u.IsAdmin || _roles[u.RoleId].Permissions.Contains(Permission.ManageSettings);

    private LoginUserDto ToLoginUser(DemoUser u) => new(u.Id, u.Name, _roles[u.RoleId].Name);

    /// <summary>
    /// Searches every modifier group; an unknown id is priced at zero rather than failing.
    /// </summary>
    private decimal PriceOfModifier(Guid id) => _modifierGroups.Values.SelectMany(g => g.Modifiers)
        .FirstOrDefault(m => m.Id == id)?.PriceDelta ?? 0;

    /// <summary>Unit price on the named channel (per-portion when the price
    /// is too), or null when that channel has no price set.</summary>
    internal static decimal? ChannelPriceFor(
        IEnumerable<ProductBulkChannelPrice> prices, ProductChannelPriceDto c)
        => prices
            .Where(x => x.PortionId == c.PortionId && x.Channel == c.Channel)
            .Select(x => (decimal?)x.Price)
            .FirstOrDefault();

    /// <summary>Display form of a demo price.</summary>
    internal static string FormatMoney(decimal amount)
        => Strings.FormatMoney + amount.ToString(Strings.FormatDecimal, TurkishCulture);

    /// <summary>
    /// Matches names exactly and case-sensitively; with duplicate names the first in dictionary
    /// order wins.
    /// </summary>
    private Guid? CategoryIdByName(string name) =>
        _categories.Values.FirstOrDefault(c => c.Name == name)?.Id;

    private Guid? ProductIdByName(string name) =>
        _products.Values.FirstOrDefault(p => p.Name == name)?.Id;

    // ---- Promotions ------

    /// <summary>Inclusive date-window test: an empty Days list matches every
    /// day inside the bounds, otherwise the weekday must be selected; each
    /// bound is skipped when null.</summary>
    private static bool WindowMatches(DateOnly d, PromotionWindowDto w)
    {
        // Both bounds are inclusive: a date equal to the start or end date still matches.
        if (w.StartDate is not null && d < w.StartDate.Value) return false;
        if (w.EndDate is not null && d > w.EndDate.Value) return false;
        return w.Days.Count == 0 || w.Days.Contains(d.DayOfWeek);
    }

    private IReadOnlyList<PromotionTemplateDto> GetPromotionTemplates()
    {
        EnsurePromotionWallClock();
        return PromotionTemplateCatalog.All;
    }

    private PromotionSettingsDto GetPromotionSettings()
    {
        return _promotionSettings;
    }

    /// <summary>
    /// An exclusion always wins, even when the product is also listed directly, by category or
    /// through AllProducts.
    /// </summary>
    internal static bool TargetIncludes(PromotionTargetDto target, ProductDto product) =>
        !target.ExcludedProductIds.Contains(product.Id)
        && (target.AllProducts
            || target.ProductIds.Contains(product.Id)
            || target.CategoryIds.Contains(product.CategoryId));

    private static DemoSeedProfile? SeedProfile(DemoSeedItem seed)
    {
        string key = seed.Code;
        // Unknown keys fall through to null, so only these five seeds get a profile.
        if (key == Strings.DemoSeedKey1)
            return new DemoSeedProfile(30m, 1.45m, 1.7m, Strings.DemoSeedNote1, [7],
                4m, 20m, 0m, Strings.DemoSeedUnit1);
        if (key == Strings.DemoSeedKey2)
            return new DemoSeedProfile(22m, 1.5m, 1.35m, Strings.DemoSeedNote2, [7],
                22m, 20m, 0m, Strings.DemoSeedUnit1);
        if (key == Strings.DemoSeedKey3)
            return new DemoSeedProfile(6.5m, 1.3m, 0.95m, null, [3, 4],
                540m, 1m, 0.02m, Strings.DemoSeedUnit2);
        if (key == Strings.DemoSeedKey4)
            return new DemoSeedProfile(4.5m, 1.1m, 0.9m, null, [2],
                38m, 1m, 0.03m, Strings.DemoSeedUnit2);
        if (key == Strings.DemoSeedKey5)
            return new DemoSeedProfile(110m, 1.35m, 1.05m, Strings.DemoSeedNote3, [1],
                7.5m, 1m, 0.04m, Strings.DemoSeedUnit3);
        return null;
    }

    /// <summary>
    /// A lead time whose supplier id has no entry is still returned, with a null name.
    /// </summary>
    private SupplierLeadTimeDto LeadTimeRow(KeyValuePair<Guid, int> pair) =>
        new(pair.Key, _suppliers.TryGetValue(pair.Key, out var supplier)
            ? supplier.Item1.Name : null, pair.Value);

    private PurchaseAssistantSettingsDto GetPurchaseAssistantSettings()
    {
        RequirePermission(Permission.ManageSettings, null, false, false);
        return BuildAssistantSettings();
    }

    // ---- Takeaway QR menu ------------------------------------------------

    private bool Listed(ProductDto p) => p.IsActive &&
        (!_qrMenuProducts.TryGetValue(p.Id, out QrMenuProductRequest? r) || !r.Hidden);

    private bool HasPhoto(ProductDto p) => _qrMenuImages.ContainsKey(p.Id);

    private QrMenuStatusDto GetQrMenuStatus()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        return QrStatus();
    }

    private QrMenuStatusDto AcceptQrMenu()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        _qrMenuPublishedAt = DateTimeOffset.Now;
        return QrStatus();
    }

    private QrMenuSettingsDto GetQrMenuSettings()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        // HasLogo is derived from the stored logo bytes at read time rather than trusted from the
        // saved settings.
        return _qrMenuSettings with { HasLogo = _qrMenuLogo is not null };
    }

    private void DeleteQrMenuLogo()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        // Clears the bytes and the stored flag together so a later read of the settings agrees.
        _qrMenuLogo = null;
        _qrMenuSettings = _qrMenuSettings with { HasLogo = false };
    }

    private byte[]? GetQrMenuLogo()
    {
        return _qrMenuLogo;
    }

    private IReadOnlyList<QrMenuProductDto> GetQrMenuProducts()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        return _products.Values
            .Where(p => p.IsActive)
            .OrderBy(NavOrder).ThenBy(p => p.SortOrder).ThenBy(p => p.Name)
            .Select(ToQrProduct)
            .ToList();
    }

    /// <summary>
    /// Products whose category is missing sort after all known categories because they get
    /// int.MaxValue.
    /// </summary>
    private int NavOrder(ProductDto p) => _categories.TryGetValue(p.CategoryId, out CategoryDto? c) ? c.SortOrder : int.MaxValue;

    private QrMenuProductDto ToQrProduct(ProductDto p) => BuildQrProduct(p.Id);

    private IReadOnlyList<QrMenuTableQrDto> GetQrMenuTables()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        return _tables.Values
            .Where(t => t.IsActive)
            .OrderBy(TableOrder).ThenBy(t => t.SortOrder).ThenBy(t => t.Name)
            .Select(TableQr)
            .ToList();
    }

    /// <summary>
    /// Tables in an unknown zone are listed last and get a null zone name below.
    /// </summary>
    private int TableOrder(DemoTable t) => _demoAreas.TryGetValue(t.ZoneId, out AreaDto? zone) ? zone.SortOrder : int.MaxValue;

    private QrMenuTableQrDto TableQr(DemoTable t)
    {
        // The token is derived from the table id, so repeated calls give the same token for the
        // same table.
        string token = QrTableTokens.Create(System.Text.Encoding.UTF8.GetBytes(_qrTableSecret), QrTableTokens.CodeFor(t.Id));
        return new QrMenuTableQrDto(t.Id, t.Name, _demoAreas.GetValueOrDefault(t.ZoneId)?.Name,
            token, QrMenuUrls.Table(Strings.DemoQrMenuBaseUrl, _qrMenuSettings.Slug, token), false);
    }

    private IReadOnlyList<QrTableRequestDto> GetQrTableRequests()
    {
        RequirePermission(Permission.OrderCreate, null, false);
        // Open requests are always shown; closed ones only if received within the last two hours.
        DateTimeOffset since = DateTimeOffset.Now.AddHours(-2);
        return _qrRequests
            .Where(r => IsQrRequestOpen(r) || r.ReceivedAt >= since)
            .OrderByDescending(r => r.ReceivedAt)
            .Select(ToQrRequestDto)
            .ToList();
    }

    private QrRequestSettingsDto GetQrRequestSettings()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        // The relay counts as active only while the QR menu is enabled and the cloud is online;
        // the poll time is stamped on every read.
        return _qrRequestSettings with
        {
            RelayActive = _qrMenuSettings.Enabled && QrCloudOnline,
            LastPollAt = DateTimeOffset.Now
        };
    }

    private IReadOnlyList<QrMenuCategoryDto> GetQrMenuCategories()
    {
        RequirePermission(Permission.ManageMenu, null, false);
        return _categories.Values
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .Select(ToQrCategory)
            .ToList();
    }

    private QrMenuCategoryDto ToQrCategory(CategoryDto c) => BuildQrCategory(c.Id);

    /// <summary>
    /// Math.Abs throws OverflowException when the hash is int.MinValue.
    /// </summary>
    internal static int Stable(Guid id) => Math.Abs(id.GetHashCode());

    /// <summary>
    /// The first portion's price takes precedence over the product price; with no portions the
    /// product price is used.
    /// </summary>
    internal static decimal PriceOf(ProductDto p) => p.Portions.FirstOrDefault()?.Price ?? p.Price;

    /// <summary>
    /// Any value not listed ranks after the named classes, as 4.
    /// </summary>
    internal static int MenuClassRank(MenuClass m) => m switch
    {
        MenuClass.Star => 0,
        MenuClass.Plowhorse => 1,
        MenuClass.Puzzle => 2,
        MenuClass.Dog => 3,
        _ => 4
    };

    /// <summary>
    /// A pre-order with no reservation entry passes the default value to the check.
    /// </summary>
    private bool IsLive(DemoPreOrder p) => IsUntransferred(_preOrders.GetValueOrDefault(p.Id));

    private UntransferredPreOrderDto ToUntransferred(DemoPreOrder p)
    {
        // The indexer throws when no reservation entry exists, so callers are expected to filter
        // with IsLive first.
        ReservationPreOrderDto r = _preOrders[p.Id];
        return new UntransferredPreOrderDto(p.Id, p.Label,
            p.ReservationTableId is { } t ? _tables.GetValueOrDefault(t)?.Name : null,
            p.CreatedAt, p.PlacedBy, r.Lines.Count, r.EstimatedTotal,
            r.Deposit?.Remaining ?? 0m);
    }

    private ReservationSettingsDto GetReservationSettings()
    {
        // Called only for its check of the current user; the result is not used.
        CurrentUser();
        return _reservationSettings;
    }
}
