using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Services.Api;
using UserPublic = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoUser;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>Raporlar görüntüleme (<see cref="Permission.ViewReports"/>).</summary>
    public Task<ProductSalesReportDto> GetProductSalesReportAsync(ProductSalesQuery q, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ViewReports);

        // With no dates given the report covers the single day held in _today; with only To given it
        // covers just that day.
        var to = q.To ?? _today;
        var from = q.From ?? to;
        // Both ends are inclusive, so a span of up to 366 calendar days is accepted; e.g.
        // 2024-01-01 to 2024-12-31 is 365 days apart and passes. A reversed range is rejected, not
        // swapped.
        if (from > to || to.DayNumber - from.DayNumber > 365)
            throw ApiError(ApiErrorCode.ValidationError, ApiMessages.ReportDateRange(), HttpStatusCode.UnprocessableEntity);

        var search = q.Search?.Trim();
        // Paid orders count sales; cancelled orders count only when they have no linked order, and
        // from them only voided lines survive. Non-voided lines of such cancelled orders become
        // null and are dropped by OfType.
        IEnumerable<ProductSalesFact> facts = (
            from o in _orders.Values
            where o.BizTarih >= @from && o.BizTarih <= to
                  && (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Cancelled && o.LinkedOrderId is null)
                  && (q.UserId is null || o.CreatedByUserId == q.UserId)
                  && (q.OrderType is null || o.Type == q.OrderType)
                  && (q.AreaId is null || o.TableId is { } tableId && _tables.TryGetValue(tableId, out var table) && table.AreaId == q.AreaId)
            from l in o.Lines
            where (q.CategoryId is null || l.Product.CategoryId == q.CategoryId)
                  && (string.IsNullOrEmpty(search) || l.Product.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            let categoryName = _categories.TryGetValue(l.Product.CategoryId, out var category) ? category.Name : null
            select l.Status == LineStatus.Voided
                ? new ProductSalesFact(l.Product.Id, l.Product.Name, l.Product.CategoryId, categoryName, o.BizTarih, 0, 0, 0, l.Miktar)
                : o.Status == OrderStatus.Closed
                    ? new ProductSalesFact(l.Product.Id, l.Product.Name, l.Product.CategoryId, categoryName, o.BizTarih,
                        l.Miktar, LineTotals(l).Item3, l.Ikram ? l.Miktar : 0, 0)
                    : null
        ).OfType<ProductSalesFact>();

        // A voided line contributes its quantity only to the void column, with zero sold, revenue
        // and comp; a comped line on a paid order is counted both as sold and as comp.
        return ProductSalesReportBuilder.Build(from, to, facts, q);
    });

    public Task<UserSalesReportDto> GetUserSalesAsync(DateOnly from, DateOnly to, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ViewReports);
        List<UserSalesLineDto> salesGrouping = (from d in Enumerable.Range(0, to.DayNumber - @from.DayNumber + 1)
            from u in UserSales(@from.AddDays(d)).UserSales
            group u by u.UserId into g
            select new UserSalesLineDto(g.Key, g.First().UserName,
                g.Sum(x => x.OrderCount), g.Sum(x => x.Amount), g.Sum(x => x.GuestCount))
            into total orderby total.Amount descending select total).ToList();
        return new UserSalesReportDto(from, to, salesGrouping);
    });

    /// <summary>
    /// Five or more recorded failures in _pinFailures mark the user as locked; _roles must contain the user's
    /// role or this lookup throws.
    /// </summary>
    private UserDto ToDto(UserPublic u) => new(u.Id, u.Ad, u.RolId, _roles[u.RolId].Ad, u.AktifMi, _pinFailures.GetValueOrDefault(u.Id) >= 5, u.PinDegisti, u.PinTarihi);

    private RoleDto ToDto(RoleRow r) =>
        new(r.Id, r.Ad, r.AktifMi, r.Izinler.OrderBy(p => p).ToList(), r.IskontoYuzde, r.GunlukIkramLimiti);

    public Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken ct = default) =>
        Run(AllUsers);

    public Task<UserDto> CreateUserAsync(CreateUserRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageUsers);
            // PINs must be unique across all users, active or not, because the PIN alone
            // identifies the user at login.
            if (_users.Values.Any(u => u.Pin == r.Pin))
                throw ApiError(ApiErrorCode.PinInUse, ApiMessages.PinInUse(ApiErrorCode.PinInUse), HttpStatusCode.UnprocessableEntity);
            if (!_roles.ContainsKey(r.RoleId))
                throw ApiError(ApiErrorCode.ValidationError, ApiMessages.RoleNotFound(), HttpStatusCode.BadRequest);
            var u = new UserPublic { Id = Guid.NewGuid(), Ad = r.Name.Trim(), Pin = r.Pin, RolId = r.RoleId, AktifMi = true, PinDegisti = true };
            _users[u.Id] = u;
            return ToDto(u);
        });

    public Task<UserDto> UpdateUserAsync(Guid userId, UpdateUserRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageUsers);
            var found = _users.GetValueOrDefault(userId) ?? throw ApiError(ApiErrorCode.UserNotFound, ApiMessages.UserNotFound(ApiErrorCode.UserNotFound), HttpStatusCode.NotFound);
            if (!_roles.ContainsKey(r.RoleId))
                throw ApiError(ApiErrorCode.ValidationError, ApiMessages.RoleNotFound(), HttpStatusCode.BadRequest);
            found.Ad = r.Name.Trim(); found.RolId = r.RoleId; found.AktifMi = r.IsActive;
            return ToDto(found);
        });

    public Task ResetPinAsync(Guid userId, ResetPinRequest r, string approvalPin, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageUsers, approvalPin);
            var found = _users.GetValueOrDefault(userId) ?? throw ApiError(ApiErrorCode.UserNotFound, ApiMessages.UserNotFound(ApiErrorCode.UserNotFound), HttpStatusCode.NotFound);
            // The user's own current PIN is excluded so re-setting the same PIN is allowed.
            if (_users.Values.Any(u => u.Id != userId && u.Pin == r.NewPin))
                throw ApiError(ApiErrorCode.PinInUse, ApiMessages.PinInUse(ApiErrorCode.PinInUse), HttpStatusCode.UnprocessableEntity);
            found.Pin = r.NewPin ?? found.Pin; found.PinDegisti = true;
            // Clearing the counter in _pinFailures lifts the lock shown by ToDto.
            _pinFailures.Remove(userId);
        });

    public Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default) => Run(RoleListGorun);

    public Task<RoleDto> SaveRoleAsync(Guid? id, RoleRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageUsers);
            // An id that is unknown does not fail; a new role is created with a fresh id and the
            // given id is discarded.
            var role = id is { } g && _roles.TryGetValue(g, out var ex) ? ex : new RoleRow { Id = Guid.NewGuid() };
            role.Ad = r.Name.Trim();
            // Duplicate permissions collapse in the set; ToDto returns them sorted.
            role.Izinler = r.Permissions.ToHashSet();
            role.IskontoYuzde = r.MaxDiscountPercent;
            role.GunlukIkramLimiti = r.DailyCompLimit;
            _roles[role.Id] = role;
            return ToDto(role);
        });

    public Task<IReadOnlyList<PermissionInfoDto>> GetPermissionsAsync(CancellationToken ct = default) => Run(PermissionListGorun);

    public Task<SettingsDto> GetSettingsAsync(CancellationToken ct = default) => Run(TutumDakikaide);

    public Task<SettingsDto> UpdateSettingsAsync(UpdateSettingsRequest r, string approvalPin, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.ManageSettings, approvalPin);
            _settings = new SettingsDto(
                r.RestaurantName.Trim(),
                r.CurrencyCode.ToUpperInvariant(),
                r.ServiceChargeEnabled,
                r.DefaultServiceChargePercent,
                r.BusinessDayStartHour,
                r.RequireOpenCashSessionForPayment,
                r.DefaultRegisterName,
                r.ReceiptHeader, r.ReceiptFooter,
                r.PinMaxAgeDays,
                r.ApprovalRequiredPermissions.Union(SessionContext.AlwaysApproval).Distinct().ToList(),
                r.ClosingTime is null ? _settings.ClosingTime : r.ClosingTime.Length == 0 ? null : r.ClosingTime,
                r.StockAdjustNeedsApproval ?? _settings.StockAdjustNeedsApproval);
            return _settings;
        });

    public Task<IReadOnlyList<DeviceDto>> GetDevicesAsync(CancellationToken ct = default) => Run(DeviceListGorun);

    public bool FailNextBankEodWithZ { get => _failNextBankEodWithZ; set => _failNextBankEodWithZ = value; }
    public bool FailBankEodRetry { get => _failBankEodRetry; set => _failBankEodRetry = value; }
    public int BankEodRetries { get => _bankEodRetries; private set => _bankEodRetries = value; }

    private string? BankEodzDemo(DateOnly tarih)
    {
        // Failure simulation applies only in DemoPavo mode and when POS.BankEod.Mode is not Off.
        if (!DemoPavo || string.Equals(_fiscalExtra.GetValueOrDefault("POS.BankEod.Mode"), "Off", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!FailNextBankEodWithZ)
            return null;
        // The flag is one-shot: it is reset before reporting so only the next end-of-day fails.
        FailNextBankEodWithZ = false;
        _failedBankEod = (tarih, "E-Arsiv hatasi: VKN gecersiz (demo)", DateTimeOffset.Now);
        return "E-Arsiv hatasi: VKN gecersiz (demo)";
    }

    public Task<BankEodStatusDto> GetBankEodStatusAsync(CancellationToken ct = default) => Run(BankEodStatusMevut);

    public Task<BankEodStatusDto> RetryBankEodAsync(CancellationToken ct = default) => Run(BankEodKyricaDemo);

    private static string Hash(string phone)
    {
        // Normalisation keeps ASCII digits only, drops one leading 90 country code and then all
        // leading zeros, so "+90 (0532) 111 22 33", "0532 111 22 33" and "5321112233" give the
        // same hash.
        var normalized = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Only a leading 90 is removed, not 090; a number written as 0090... keeps its 90 after
        // the zeros are trimmed and hashes differently.
        if (normalized.StartsWith("90", StringComparison.Ordinal)) normalized = normalized[2..];
        normalized = normalized.TrimStart('0');
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("CALLER_HASH_SALT_PLACEHOLDER-" + normalized)));
    }

    /// <summary>
    /// The review clock restarts from the latest review, or from creation when never reviewed; an
    /// entry made on 1 March becomes due 24 months later unless reviewed in between.
    /// </summary>
    private static BlockedCallerDto ToDto(BlockedCallerRow b) => new()
    {
        Id = b.Id, Reason = b.Reason, CreatedAt = b.CreatedAt, CreatedBy = b.CreatedBy,
        ReviewedAt = b.ReviewedAt, ReviewedBy = b.ReviewedBy,
        ReviewDueAt = (b.ReviewedAt ?? b.CreatedAt).AddMonths(24),
        ReviewDue = DateTimeOffset.Now >= (b.ReviewedAt ?? b.CreatedAt).AddMonths(24),
    };

    /// <summary>
    /// Must use the same 24-month rule as ToDto so the count matches the ReviewDue flags in the
    /// list.
    /// </summary>
    private int ReviewDueCount()
        => _blockedCallers.Count(b => DateTimeOffset.Now >= (b.ReviewedAt ?? b.CreatedAt).AddMonths(24));

    public Task<BlockedCallerListDto> GetBlockedCallersAsync(string? phone = null, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ManageSettings);
        // A blank or whitespace phone returns every entry; otherwise the phone is hashed the same
        // way as when stored, so any formatting of the same number matches.
        var hash = string.IsNullOrWhiteSpace(phone) ? null : Hash(phone);
        return new BlockedCallerListDto(
            _blockedCallers.Where(b => hash is null || b.Hash == hash)
                .Select(ToDto).OrderByDescending(d => d.ReviewDue).ThenByDescending(d => d.CreatedAt).ToList(),
            ReviewDueCount());
    });

    public Task<BlockedCallerDto> AddBlockedCallerAsync(AddBlockedCallerRequest request, CancellationToken ct = default) => Run(() =>
    {
        var user = Require(Permission.ManageSettings);
        // At least ten digits are required before normalisation, counted on the raw input
        // including any country code.
        if (request.Phone.Count(char.IsAsciiDigit) < 10)
            throw ApiError(ApiErrorCode.ValidationError, ApiMessages.InvalidPhone(), HttpStatusCode.BadRequest);
        if (request.Reason is { Length: > 120 })
            throw ApiError(ApiErrorCode.ValidationError, ApiMessages.ReasonTooLong(), HttpStatusCode.BadRequest);
        var hash = Hash(request.Phone);
        var existing = _blockedCallers.FirstOrDefault(b => b.Hash == hash);
        // Adding an already blocked number returns the existing entry unchanged; the new reason is
        // ignored and no duplicate row is made.
        if (existing is not null) return ToDto(existing);                       // idempotent
        var row = new BlockedCallerRow(Guid.NewGuid(), hash,
            string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim(),
            DateTimeOffset.Now, user?.Ad ?? "Demo", null, null);
        _blockedCallers.Add(row);
        return ToDto(row);
    });

    public Task<BlockedCallerDto> ReviewBlockedCallerAsync(Guid id, ReviewBlockedCallerRequest request, CancellationToken ct = default)
        => Run(() =>
        {
            var user = Require(Permission.ManageUsers);
            var row = _blockedCallers.FirstOrDefault(b => b.Id == id)
                ?? throw ApiError(ApiErrorCode.ValidationError,
                    ApiMessages.Msg_BlockedCaller_NotFound, HttpStatusCode.NotFound);
            row.ReviewedAt = DateTimeOffset.Now;
            // Without a current user the reviewer is recorded as "Demo".
            row.ReviewedBy = user?.Ad ?? "Demo";
            return ToDto(row);
        });

    public Task RemoveBlockedCallerAsync(Guid id, CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ManageSettings);
        // Removing an unknown id does nothing and does not fail.
        _blockedCallers.RemoveAll(b => b.Id == id);
    });
}
