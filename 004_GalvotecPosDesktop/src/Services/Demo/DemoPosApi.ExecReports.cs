using System.Text.RegularExpressions;

using CommunityToolkit.Mvvm.Messaging;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

using System.Net;
using System.Text.Json;

using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<ExecReportSettingsDto> SaveExecReportSettingsAsync(ExecReportSettingsRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePermission(Permission.ManageSettings);
            // These bounds match the server's accepted ranges. Anything outside them is rejected
            // with 400, and the stored settings are left unchanged.
            if (r.MaxTablesPerWaiter is < 1 or > 50 || r.MaxOrdersPerCashierHour is < 1 or > 500
                || r.MinWaiters is < 0 or > 20 || r.MinCashiers is < 0 or > 10
                || r.CashDifferenceThreshold is < 0m or > 100_000m)
                throw Error(ErrorCodes.ValidationFailed, Strings.ExecReportSettingsInvalid, HttpStatusCode.BadRequest);

            // The stored settings are replaced as a whole. The threshold is rounded to 2 decimals
            // so it compares as a currency amount.
            return _execReportSettings = new ExecReportSettingsDto(
                new StaffingRulesDto(r.MaxTablesPerWaiter, r.MaxOrdersPerCashierHour, r.MinWaiters, r.MinCashiers),
                Math.Round(r.CashDifferenceThreshold, 2));
        });

    private ReportsDemoData ExecEngine()
    {
        // The engine is built once and cached. Product, user or table changes made after the first
        // report do not appear until the cache is reset.
        if (_reportsData != null) return _reportsData;

        var products = _products.Values
            .Where(p => p.IsActive)
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .Select((p, i) =>
            {
                // Fiyatlar KDV ile: en ucuz menü fiyatını (variant dahil) KDV'sinden ayıklayıp
                // maliyet olarak simüle et — bazıları her zaman kârlı, bazıları değil.
                // Her 4. ürünün gerçek maliyeti girilmemiş (kapsam uyarısı gösterilsin).
                var price = p.Portions.Count > 0 ? p.Portions.Min(x => x.Price) : p.Price;
                // This strips VAT from the gross menu price. For example, 120 at 20% gives 120 /
                // 1.20 = 100 net.
                var net = price / (1m + p.TaxRatePercent / 100m);
                // Cost is net price times a fraction between 0.24 and 0.43. With i=1 it is 0.24 +
                // 7%20/100 = 0.31, and with i=2 it is 0.24 + 14/100 = 0.38. Every fourth product
                // (i % 4 == 3) gets no cost, so the report can show its coverage warning.
                decimal? cost = i % 4 != 3 ? Math.Round(net * (0.24m + i * 7 % 20 / 100m), 2) : null;
                return new Galvotec.Pos.Desktop.DemoProduct(p.Id, p.Name, p.CategoryId, price, p.TaxRatePercent, cost);
            })
            .ToList();
        var users = _users.Values.Where(u => u.IsActive)
            .Select(u =>
            {
                // This throws if a user's role is missing from the role map.
                var perms = _roles[u.RoleId].Permissions;
                // Cashier means take-away without dine-in. Waiter means dine-in.
                return (u.Id, u.DisplayName, perms.Contains(Permission.OrderCreate) && !perms.Contains(Permission.OrderCreate), perms.Contains(Permission.OrderCreate));
            })
            .ToList();
        var areaIndex = _demoAreas.Values.Where(a => a.IsActive).OrderBy(a => a.SortOrder)
            .Select((a, i) => (a.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Tables in inactive or unknown areas are excluded, because areaIndex has no key for them.
        var tables = _tables.Values
            .Where(t => t.IsActive && areaIndex.ContainsKey(t.AreaId))
            .OrderBy(t => areaIndex[t.AreaId]).ThenBy(t => t.SortOrder)
            .Select(t =>
            {
                // The sort order is one-based. Tables are laid out in rows of 6, each 120 apart
                // horizontally and 90 apart vertically, and each area starts 280 lower than the
                // previous one.
                var idx = Math.Max(0, t.SortOrder - 1);
                return new Galvotec.Pos.Desktop.DemoTable(t.Id, t.Number, t.AreaId, _demoAreas[t.AreaId].Name, t.Seats,
                    20 + (idx % 6) * 120, 20 + areaIndex[t.AreaId] * 280 + (idx / 6) * 90);
            })
            .ToList();
        var categoryNames = _categories.Values.ToDictionary(c => c.Id, c => c.Name);
        var areaNames = _demoAreas.Values.ToDictionary(a => a.Id, a => a.Name);

        // A fixed seed keeps the simulated figures reproducible between runs, while the current
        // hour shapes the intraday data.
        return _reportsData = ReportsDemoData.Create(_today, DateTime.Now.Hour, _settings.CurrencyCode,
            _settings.RestaurantName, products, categoryNames, users, areaNames, tables, seed: 1012);
    }

    /// <summary>Şov moduyla seçenek yüklemeyi boş/yavaş simüle etmek için (test ve ekran ayrı elle açar).</summary>
    public bool EmptyExecFilterOptions { get => _emptyExecFilterOptions; set => _emptyExecFilterOptions = value; }

    /// <summary>Simüle edilen <c>filters-options</c> gecikmesi. <see cref="TimeSpan.Zero"/> = gecikme yok.</summary>
    public TimeSpan ExecFilterOptionsDelay { get => _execFilterOptionsDelay; set => _execFilterOptionsDelay = value; }

    public async Task<ExecFilterOptionsDto> GetExecFilterOptionsAsync(CancellationToken ct = default)
    {
        // The delay is awaited before Run, so cancellation can end the wait before any work is
        // done.
        if (ExecFilterOptionsDelay > TimeSpan.Zero) await Task.Delay(ExecFilterOptionsDelay, ct);
        return await Run(BuildExecFilterOptions);
    }

    private bool StockCoverVisible()
        => InventoryActive && _roles[CurrentUser().RoleId].Permissions.Contains(Permission.StockView);

    private static void CheckExecFilter(ExecReportFilter f)
    {
        // The range is checked only when both ends are set. An open-ended filter skips validation.
        // Ranges longer than 400 days are rejected.
        if (f.From != default && f.To != default
            && (f.From > f.To || ReportPeriods.DayCount(f.From, f.To) > 400))
            throw Error(ErrorCodes.ValidationFailed, Strings.ExecFilterInvalid, HttpStatusCode.BadRequest);
    }

    public bool ExecTopProductsAvailable { get => _execTopProductsAvailable; set => _execTopProductsAvailable = value; }

    /// <summary>Gerçekten gitmiş sayfa dilimi ürünü isteklerinin sayacı (pageSize kanıtı).</summary>
    public int ExecProductsRequests { get => _execProductsRequests; private set => _execProductsRequests = value; }

    public async Task<ExecSummaryDto> GetExecSummaryAsync(ExecReportFilter filter, CancellationToken ct = default)
    {
        IReadOnlyList<StockCoverRowDto> stock = Array.Empty<StockCoverRowDto>();
        if (InventoryActive)
        {
            // A stock-cover failure must not block the summary. Stock is fetched outside Run, and
            // on error an empty list is passed, which the engine shows as a neutral signal.
            try { stock = (await BuildStockCoverAsync(ct)).Rows; }
            catch (ApiException) { /* önizlemede tükenme ufku yerine nötr sinyal döner */ }
        }
        return await Run(() =>
        {
            RequirePermission(Permission.ViewReports);
            CheckExecFilter(filter);
            var result = ExecEngine().Summary(filter, StockCoverVisible(), stock,
                _execReportSettings.CashDifferenceThreshold);
            // When top products are switched off, the summary mimics a server that omits them by
            // returning null instead of an empty list.
            return ExecTopProductsAvailable ? result : result with { TopProducts = null };
        });
    }

    public Task<ProductPerformanceDto> GetExecProductsAsync(ExecReportFilter filter,
        ProductSort sort = ProductSort.Revenue, int page = 1, int pageSize = 25, CancellationToken ct = default)
        => Run(() =>
        {
            // The counter is bumped before the permission and filter checks, so rejected requests
            // are counted too.
            ExecProductsRequests++;
            RequirePermission(Permission.ViewReports);
            CheckExecFilter(filter);
            return ExecEngine().Products(filter, sort, page, pageSize, StockCoverVisible());
        });

    public Task<StaffReportDto> GetExecStaffAsync(ExecReportFilter filter, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePermission(Permission.ViewReports);
            CheckExecFilter(filter);
            return ExecEngine().Staff(filter);
        });

    public async Task<StockCoverReportDto> GetExecStockCoverAsync(ExecReportFilter filter,
        CancellationToken ct = default)
    {
        await Run(RequireExecReportsAccess);
        return await BuildStockCoverAsync(ct);
    }

    internal static StockCoverRowDto StockCoverRow(PurchaseSuggestionLineDto line, DateOnly day)
    {
        var unitLabel = StockUnits.Label(line.Unit);
        var s = line.Suggestion;
        // A missing depletion date means no forecast, so days stays null. When nothing is on hand
        // the item is already depleted, so days is 0. Otherwise the value is clamped at 0, so a
        // past date never yields negative days.
        int? days = line.EstimatedDepletionDate is not { } d ? null
            : line.OnHand <= 0 ? 0 : Math.Max(0, d.DayNumber - day.DayNumber);
        var state = StockCoverRules.Classify(days);
        // A warning is shown only when no depletion day is known. Missing purchase history gets
        // its own message; anything else is treated as a demand problem.
        var warning = days is null
            ? s.Notes.Contains(ForecastNote.NoPurchases) ? Strings.StockCoverWarningNoHistory : Strings.StockCoverWarningDemand
            : null;
        var packLabel = s.PackLabel is null ? null : TrailingParentheses.Replace(s.PackLabel, string.Empty);
        // A pack factor that is null or not positive yields no pack count, which avoids a divide
        // by zero.
        decimal? onHandPacks = s.PackFactor is > 0 ? Math.Round(line.OnHand / s.PackFactor.Value, 2) : null;
        var onHand = $"{AtDisplay(line.OnHand)} {unitLabel}";
        if (s.PackFactor is > 0 && packLabel is not null && line.OnHand >= 0)
        {
            var full = Math.Floor(line.OnHand / s.PackFactor.Value);
            // This shows whole packs plus the remainder in base units. For example, 27 units with
            // a pack factor of 12 shows "27 (2 packs, 3)". Negative stock skips the breakdown.
            onHand += $" ({AtDisplay(full)} {packLabel}, {AtDisplay(line.OnHand - full * s.PackFactor.Value)})";
        }
        var suggested = s.SuggestedQuantity <= 0 ? Strings.StockCoverSuggestedNone
            : s.SuggestedPacks is { } p && packLabel is not null
                ? $"{AtDisplay(p)} {packLabel.ToLower(TurkishCulture)} ({AtDisplay(s.SuggestedQuantity)} {unitLabel})"
                : $"{AtDisplay(s.SuggestedQuantity)} {unitLabel}";
        return new StockCoverRowDto(
            line.StockItemId, line.Name, line.Group, line.Unit, line.OnHand, onHand, onHandPacks, packLabel,
            line.DailyDemand, days, days is null ? null : line.EstimatedDepletionDate, state, warning,
            s.SuggestedQuantity, s.SuggestedPacks, suggested,
            line.DraftQuantity, line.DraftUnitLabel, line.DraftConversionId,
            line.SupplierId, line.SupplierName, s.EstimatedNetTotal);
    }

    private void SeedAccountData()
    {
        // Sample entries are attached to the first customer whose name starts with the demo name.
        // If there is no such customer, nothing is seeded.
        var target = _customers.Values.FirstOrDefault(c => c.Name.StartsWith(Strings.DemoAccountCustomerName, StringComparison.Ordinal));
        if (target is null) return;
        var today = DateTimeOffset.Now.Date;
        var sale = (decimal amount, int days, double hours, int orderId, string who, string note) => new AccountEntryRecord(
            target.Id, today.AddDays(-days).AddHours(hours), CustomerAccountEntryKind.OrderSale,
            note, amount, 0, OrderId: orderId, PaymentType.OnAccount, UserDisplayName: who);
        _accountEntries.AddRange([
            new AccountEntryRecord(target.Id, today.AddDays(-40), CustomerAccountEntryKind.OpeningBalance,
                Strings.DemoAccountOpeningNote, 1250m, 0),
            sale(1180m, 12, 13.2, 981, "Ayşe", Strings.DemoAccountMealNote),
            new AccountEntryRecord(target.Id, today.AddDays(-9).AddHours(17.5), CustomerAccountEntryKind.Payment,
                Strings.DemoAccountCollectionNote, 0, 900m, PaymentMethod: PaymentType.Cash, UserDisplayName: Strings.DemoUserCashier),
            sale(1420m, 6, 12.8, 1004, "Ayşe", Strings.DemoAccountMealNote),
            sale(500m, 2, 13.1, 1031, Strings.DemoUserSales, Strings.DemoAccountEventNote)
        ]);
    }

    private void RecordAccountPayment(Guid customerId, AccountPaymentRequest request)
        => _accountEntries.Add(new AccountEntryRecord(customerId, DateTimeOffset.Now,
            CustomerAccountEntryKind.Payment, string.IsNullOrWhiteSpace(request.Note) ? Strings.DemoAccountCollectionNote : request.Note.Trim(),
            0, request.Amount, PaymentMethod: request.Method, UserDisplayName: CurrentUser().DisplayName));

    public Task<CustomerAccountStatementDto> GetAccountStatementAsync(Guid customerId, DateOnly? from, DateOnly? to,
        CancellationToken ct = default) => Run(() =>
    {
        if (!_customers.TryGetValue(customerId, out var customer)) throw new ApiException(404, ErrorCodes.NotFound, Strings.OrderDetailNotFound);

        // This is called only for its validation of the from/to range. Its result is unused, and
        // filtering is done below on local dates.
        ToDateTimeRange(from, to);
        var all = _accountEntries.Where(e => e.CustomerId == customerId).ToList();
        IEnumerable<AccountEntryRecord> rows = all;
        if (from != null) rows = rows.Where(e => DateOnly.FromDateTime(e.At.LocalDateTime) >= from);
        if (to != null) rows = rows.Where(e => DateOnly.FromDateTime(e.At.LocalDateTime) <= to);
        // The window's rows run on from the balance its earlier entries left.
        var opening = from is null ? 0m
            : all.Where(e => DateOnly.FromDateTime(e.At.LocalDateTime) < from).Sum(e => e.Debit - e.Credit);
        decimal balance = opening;
        DateTimeOffset? lastSale = null, lastCollection = null;
        var items = rows.OrderBy(e => e.At).Select(e =>
        {
            // The running balance is accumulated in ascending time order. The list is only
            // reversed after the balances are fixed, so each row shows the balance as of that
            // entry. Collecting must happen before OrderByDescending, since Select runs lazily
            // during ToList.
            balance += e.Debit - e.Credit;
            if (e.Kind == CustomerAccountEntryKind.OrderSale) lastSale = e.At;
            if (e.Kind == CustomerAccountEntryKind.Payment) lastCollection = e.At;
            return new CustomerAccountEntryDto(e.At, e.Kind, e.Note, e.Debit, e.Credit, balance,
                null, e.OrderId, e.PaymentMethod, e.UserDisplayName);
        }).OrderByDescending(e => e.At).ToList();
        // The current balance counts every entry; the opening balance is the one at the window's start.
        return new CustomerAccountStatementDto(customerId, customer.Name, customer.IsAccountEnabled, customer.CreditLimit,
            all.Sum(e => e.Debit - e.Credit), from, to, opening, items, items.Count);
    });

    public Task<IReadOnlyList<DeliveryCourierDto>> GetDeliveryCouriersAsync(CancellationToken ct = default)
        => Run(ListDeliveryCouriers);

    public int BranchSyncs { get => _branchSyncs; private set => _branchSyncs = value; }

    public void SimulatePendingMenuPackage(long version, int productCount = 4)
    {
        MenuPackageInfo package;
        // The package JSON and its timestamps are replaced together under the lock. The event is
        // published outside the lock.
        lock (_lock)
        {
            _pendingPackageJson = CreateDemoMenuPackageJson(version, null, null, false, productCount, null);
            _pendingPackageReceivedAt = DateTimeOffset.Now;
            _lastPullAt = _pendingPackageReceivedAt;
            package = MenuPackageReader.TryRead(_pendingPackageJson, out _)!;
        }
        _realtime?.Publish(new BranchMenuPackageAvailableEvent(package.PackageId, package.Version, package.IssuedAt, DateTimeOffset.Now));
    }

    public void SimulateCloudCertificateRejected(string service = "Loyalty", string reason = "pin_mismatch")
        => _realtime?.Publish(new CloudCertificateRejectedEvent(service, Strings.DemoCloudCertificateRejectedDetail, reason, DateTimeOffset.Now));

    private BranchSyncStatusDto BuildBranchSyncStatus()
    {
        var json = _pendingPackageJson;
        // An unreadable stored package reports a null version rather than failing.
        var version = json is null ? null : MenuPackageReader.TryRead(json, out _)?.Version;
        return new BranchSyncStatusDto(true, null, Strings.DemoBranchHubName, _lastPullAt, null, version, _branchProfile.LastReportDate,
            _reportQueue.ToList(), _lastPushAt, null, _branchProfile.BranchCode, false, Strings.DemoBranchSyncNote);
    }

    public Task<BranchSyncStatusDto> GetBranchSyncAsync(CancellationToken ct = default)
        => Run(ReadBranchSync);

    public Task<BranchSyncStatusDto> SyncBranchNowAsync(CancellationToken ct = default)
        => Run(SyncBranchNow);

    public Task<PendingMenuPackageDto> GetPendingMenuPackageAsync(CancellationToken ct = default)
        => Run(ReadPendingMenuPackage);

    public Task<MenuPackageImportResultDto> ApplyPendingMenuPackageAsync(CancellationToken ct = default)
        => Run(ApplyPendingMenuPackage);

    public Task DismissPendingMenuPackageAsync(CancellationToken ct = default)
        => Run(DismissPendingMenuPackage);

    public int DropResponsesAfterCommit { get => _dropResponsesAfterCommit; set => _dropResponsesAfterCommit = value; }
}
