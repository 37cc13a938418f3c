using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Order = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;
using User = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoUser;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public TimeSpan CardDelay { get; set; } = TimeSpan.FromMilliseconds(2500);
    public bool SimulateFiscalFailure { get; set; }
    public bool SimulateOffline { get; set; }

    public Guid DemoDeviceId { get; } = Guid.Parse("70000000-0000-0000-0000-000000000001");

    private Task Run(Action work)
        => Run(() =>
        {
            work();
            return true;
        });

    private static ApiException Err(string title, string detail, HttpStatusCode status = HttpStatusCode.UnprocessableEntity)
        => new(status, title, detail, null, null);

    private User CurrentUser()
    {
        var token = _session.AccessToken;
        if (token is null || !_tokenUsers.TryGetValue(token, out var userId) || !_users.TryGetValue(userId, out var user))
            throw Err(Texts.SesioniKaSkaduar, Texts.DemoKyquniPerseri, HttpStatusCode.Unauthorized);
        return user;
    }

    private HashSet<Permission> ApprovalPermissionsFor(User user)
        => _roles[user.RoleId].ApprovalRequired.Concat(SessionContext.AlwaysApproval).ToHashSet();

    private User? GetUser(Permission permission, string? approvalPin = null, bool requireApproval = false)
    {
        var user = CurrentUser();
        var role = _roles[user.RoleId];
        // Returns null when the caller's own role holds the permission and it is neither listed as
        // needing approval for that role nor in SessionContext.AlwaysApproval. A non-null result
        // is the approving user, found by PIN.
        if (!requireApproval && role.Permissions.Contains(permission) && !ApprovalPermissionsFor(user).Contains(permission))
            return null;
        if (string.IsNullOrEmpty(approvalPin))
        {
            // Both branches refuse with Forbidden. The "no permission" message is used only when
            // the caller lacks the permission, it needs no approval and none was requested. Every
            // other case asks for the manager PIN instead.
            if (!role.Permissions.Contains(permission) && !ApprovalPermissionsFor(user).Contains(permission) && !requireApproval)
                throw Err(Texts.NukKeniLeje, Texts.DemoNukKeniLejePerKetVeprim, HttpStatusCode.Forbidden);
            throw Err(Texts.KerkohetMiratimi, Texts.DemoKerkohetPinIMenaxherit, HttpStatusCode.Forbidden);
        }
        // The approver is the first active user whose PIN matches and whose role holds the
        // permission. That can be the caller themself when their own role has it.
        return _users.Values.FirstOrDefault(x =>
                x.IsActive && x.Pin == approvalPin && _roles[x.RoleId].Permissions.Contains(permission))
            ?? throw Err(Texts.PinMenaxher, Texts.DemoPersonelrPersonilIAyoNukKaLejaNe, HttpStatusCode.Forbidden);
    }

    private Order GetOrder(Guid id)
    {
        if (!_orders.TryGetValue(id, out var order))
            throw Err(Texts.NukUGjeTatimi, Texts.DemoPorosiaNukUGjet, HttpStatusCode.NotFound);
        return order;
    }

    private void EnsureEditable(Order order)
    {
        if (order.Status is OrderStatus.Closed or OrderStatus.Cancelled)
            throw Err(Texts.PorosiaEMbyllur, Texts.DemoPorosiaEMbyllurNukNdryshohet);
        CheckOrderAccess(order);
    }

    private void RaiseOrderChanged(Order order, string reason)
    {
        order.UpdatedAt = DateTimeOffset.Now;
        var totals = ComputeTotals(order);
        _realtime?.Raise(new OrderChangedEvent(order.Id, order.Number, order.TableId, order.Type, order.Status,
            totals.Total, totals.Paid, reason, order.UpdatedAt, _session.User?.DeviceId));
        if (order.TableId is { } tableId)
            RaiseTableChanged(tableId);
    }

    private void RaiseTableChanged(Guid tableId)
    {
        var table = _tables[tableId];
        var dto = ToTableDto(RefreshTable(table));
        if (_realtime is null)
            return;
        _realtime.Raise(new TableStatusChangedEvent(dto.Id, dto.AreaId, dto.Name, dto.Status,
            dto.CurrentOrderId, dto.CurrentOrderNo, dto.CurrentTotal, DateTimeOffset.Now,
            null, null, null, dto.Reservation, false, null));
    }

    public Task<ServerInfoDto> GetServerInfoAsync(CancellationToken ct = default)
        => Run(BuildServerInfo);

    public bool? EInvoiceConfigured { get; set; }

    public bool? FiscalDeviceIssuesEDocument { get; set; }

    public Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken ct = default)
        => Run(() =>
        {
            // Any user whose role has ManageSettings can register a device, even an inactive one.
            // The device id is always the fixed DemoDeviceId, so every registration yields the
            // same id.
            var owner = _users.Values
                .FirstOrDefault(u => u.Pin == request.ManagerPin && _roles[u.RoleId].Permissions.Contains(Permission.ManageSettings))
                ?? throw Err(Texts.PinMenaxher, Texts.DemoOngaSheFshati, HttpStatusCode.Forbidden);
            return new RegisterDeviceResponse(DemoDeviceId, Texts.DemoLiria, request.DeviceName);
        });

    // Test hook — nëse vendoset, porta e kyçjes pret para se të kthejë listën (simulon ngadalësim).
    public Task? LoginUsersGate { get; set; }

    public async Task<IReadOnlyList<LoginUserDto>> GetLoginUsersAsync(DeviceCredentials device, CancellationToken ct = default)
    {
        // An awaited gate lets a test hold the list back until it completes the task. A gate that
        // never completes leaves this call waiting forever, and the CancellationToken does not end
        // that wait.
        if (LoginUsersGate is { } gate)
            await gate;
        return await Run(() => _users.Values
            .Where(u => u.IsActive)
            .OrderBy(u => u.FullName)
            .Select(ToLoginUser)
            .ToList());
    }

    // T17 — cilësimet e sigurisë të dyqanit (hapja rapide me PIN).
    public bool QuickPinLogin { get; set; }
    private SecuritySettingsDto SecuritySettings => new(QuickPinLogin);

    public Task<SecuritySettingsDto> GetSecuritySettingsAsync(CancellationToken ct = default)
        => Run(() => SecuritySettings);

    public Task<SecuritySettingsDto> UpdateSecuritySettingsAsync(UpdateSecuritySettingsRequest r, string? approvalPin, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageSettings, approvalPin);
            QuickPinLogin = r.QuickPinLogin;
            return SecuritySettings;
        });

    // T17 — kyçja e shpejtë: PIN pa kod.
    public Guid? UserIdForPin(string pin)
        => _users.Values.FirstOrDefault(u => u.IsActive && u.Pin == pin)?.Id;

    private bool CanCloseShift(User u)
        => _roles[u.RoleId] is { } role && (role.Permissions.Contains(Permission.ManageSettings) || role.Permissions.Contains(Permission.ManageUsers));

    public Task<LoginResponse> PinLoginAsync(PinLoginRequest request, CancellationToken ct = default)
    {
        return Run(() =>
        {
            // Without a UserId, sign-in is a quick PIN login, and it is allowed only when
            // QuickPinLogin is on.
            if (request.UserId is null && !QuickPinLogin)
                throw Err(Texts.KujdesZgjidhniStafin, Texts.DemoDuhetEKoduaDyeshinuarsheAe);
            // A quick PIN login without a UserId leaves out users who can close a shift
            // (ManageSettings or ManageStaff). Those users must pick themselves by id.
            var candidates = _users.Values.Where(u =>
                u.IsActive && (request.UserId is { } uid ? u.Id == uid : !CanCloseShift(u))).ToList();
            // Lockout is counted per chosen user id and applies only to logins that name a user.
            // After five failures, even the right PIN is refused with 429 until the counter is
            // cleared.
            if (request.UserId is { } attemptedId && _pinFailures.GetValueOrDefault(attemptedId) >= 5)
                throw Err(Texts.PinGabimeTepeShumeLlogariaU, Texts.DemoTepeShumePinSoNursheShkruajeU, HttpStatusCode.TooManyRequests);
            var user = candidates.FirstOrDefault(u => u.Pin == request.Pin);
            if (user is null)
            {
                // Quick PIN failures carry no user id, so they are never counted toward lockout.
                if (request.UserId is { } failUserId)
                    _pinFailures[failUserId] = _pinFailures.GetValueOrDefault(failUserId) + 1;
                throw Err(Texts.PinGabimIPavlefshem, Texts.DemoPinSheGjenden, HttpStatusCode.Unauthorized);
            }
            // The purpose check runs before the failure counter is cleared. A purpose refusal
            // therefore keeps earlier failures on record, but it does not add a new one.
            EnsureLoginAllowed(user.Id, request.Purpose);
            _pinFailures.Remove(user.Id);
            user.LastLoginAt = DateTimeOffset.Now;
            return MakeLoginResponse(user, request.DeviceId);
        });
    }

    private LoginResponse MakeLoginResponse(User user, Guid deviceId)
    {
        // The token joins a prefix, the user id and a fresh GUID. Each login mints a new token and
        // adds it to the map, and older tokens stay valid.
        var token = $"{TokenPrefix}{user.Id:N}-{Guid.NewGuid():N}";
        _tokenUsers[token] = user.Id;
        var role = _roles[user.RoleId];
        var current = new CurrentUserDto(user.Id, user.FullName, role.Id, role.Name,
            role.Permissions.ToList(), ApprovalPermissionsFor(user).ToList(), role.MaxDiscountPercent, role.DailyCompLimit, deviceId);
        return new LoginResponse(token, DateTimeOffset.UtcNow.AddHours(12), current, user.PinNeedsChange);
    }

    public Task<LoginResponse> ChangePinAsync(ChangePinRequest request, CancellationToken ct = default)
        => Run(() =>
        {
            var user = CurrentUser();
            if (user.Pin != request.CurrentPin)
                throw Err(Texts.PinGabimIPavlefshem, Texts.DemoPinAktualAsheSaktesisht, HttpStatusCode.Unauthorized);
            // This check runs after the current PIN is verified, so a wrong current PIN is
            // reported first.
            if (request.CurrentPin == request.NewPin)
                throw Err(Texts.PinIpasOsheIdentikeMeAk, Texts.DemoNdryshoniPinOsheNukMundP);
            // PINs must stay unique across all users, inactive ones included. Quick login and
            // approval look a user up by PIN alone, so a duplicate would make the match ambiguous.
            if (_users.Values.Any(x => x.Id != user.Id && x.Pin == request.NewPin))
                throw Err(Texts.PinEZgjedhurTashmeNga, Texts.PinTashmeIPerdoretur);
            user.Pin = request.NewPin;
            user.PinNeedsChange = false;
            return MakeLoginResponse(user, _session.User?.DeviceId ?? DemoDeviceId);
        });

    public Task<VerifyApprovalResponse> VerifyApprovalAsync(VerifyApprovalRequest request, CancellationToken ct = default)
        => Run(() =>
        {
            CurrentUser();
            var manager = _users.Values.FirstOrDefault(x =>
                x.IsActive && x.Pin == request.Pin && _roles[x.RoleId].Permissions.Contains(request.Permission))
                ?? throw Err(Texts.PinMenaxher, Texts.DemoPersonelrPersonilIAyoNukKaLejaNe, HttpStatusCode.Forbidden);
            return new VerifyApprovalResponse(manager.Id, manager.FullName, request.Permission);
        });

    // ---------------- Menu ----------------

    public Task<MenuFetchResult> GetMenuSnapshotAsync(string? etag, CancellationToken ct = default)
        => Run(() =>
        {
            CurrentUser();
            // The ETag is the menu version wrapped in double quotes, for example version 7 gives
            // "7". A client sending that exact string gets a not-modified result with no snapshot.
            var tag = $"\"{_menuVersion}\"";
            return etag == tag
                ? new MenuFetchResult(true, null, etag)
                : new MenuFetchResult(false, BuildMenuSnapshot(), tag);
        });

    /// <summary>
    /// Only active tax rates, categories, products and modifier groups go into the snapshot. The
    /// admin list methods below return inactive ones too.
    /// </summary>
    private MenuSnapshotDto BuildMenuSnapshot()
        => new((_menuVersion).ToString(),
            DateTimeOffset.Now,
            _settings.CurrencyCode,
            _taxRates.Values.Where(t => t.IsActive).ToList(),
            _categories.Values.Where(c => c.IsActive).ToList(),
            _products.Values.Where(p => p.IsActive).ToList(),
            _modifierGroups.Values.Where(g => g.IsActive).ToList(),
            _scaleBarcodeSettings);

    public Task<ScaleBarcodeSettingsDto> GetScaleBarcodeSettingsAsync(CancellationToken ct = default)
        => Run(() => _scaleBarcodeSettings);

    public Task<ScaleBarcodeSettingsDto> SaveScaleBarcodeSettingsAsync(ScaleBarcodeSettingsDto settings, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageSettings);
            // Validation runs before anything is stored, so invalid settings leave both the rules
            // and the menu version unchanged.
            var error = ScaleBarcodeStandard.Validate(settings);
            if (error is not null) throw Err(Texts.ValidimDeshtoi, error, HttpStatusCode.BadRequest);
            _scaleBarcodeSettings = settings;
            BumpMenuVersion();
            return settings;
        });

    /// <summary>
    /// Every menu write must call this. The new version changes the ETag and is pushed to realtime
    /// listeners, so clients holding the old ETag refetch.
    /// </summary>
    private void BumpMenuVersion()
    {
        _menuVersion++;
        _realtime?.Raise(new MenuChangedEvent(_menuVersion.ToString(), DateTimeOffset.Now));
    }

    // ----- Categories -----

    public Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
        => Run<IReadOnlyList<CategoryDto>>(() => _categories.Values.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList());

    public Task<CategoryDto> SaveCategoryAsync(Guid? id, CategoryRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageMenu);
            RequireWritable();
            // The first entry of Stations becomes the main kitchen station, and the rest become
            // ExtraStations. For example, [A, B, C] gives station A with extras [B, C]. A null
            // Stations falls back to KitchenStation and keeps the stored extras of an existing
            // category. A single-entry list clears the extras.
            var category = new CategoryDto(id ?? Guid.NewGuid(), r.Name.Trim(), r.SortOrder, r.Color,
                (r.Stations is { } stations ? stations.FirstOrDefault() : r.KitchenStation), r.IsActive,
                r.Stations is { Count: > 1 } list ? list.Skip(1).ToList()
                    : (r.Stations is null && id is { } cid && _categories.TryGetValue(cid, out var existing) ? existing.ExtraStations : null));
            _categories[category.Id] = category;
            BumpMenuVersion();
            return category;
        });

    // ----- Products -----

    public Task<IReadOnlyList<ProductDto>> GetProductsAsync(CancellationToken ct = default)
        => Run<IReadOnlyList<ProductDto>>(() => _products.Values.OrderBy(p => p.Name).ToList());

    public Task<ProductDto> SaveProductAsync(Guid? id, ProductRequest r, CancellationToken ct = default)
        => Run(() => SaveProduct(id, r));
#if false // written against another ProductRequest/ProductDto (TaxRates); SaveProduct in DemoPosApi.ProductsAndStatements.cs saves the real record
        => Run(() =>
        {
            GetUser(Permission.ManageMenu);
            if (r.CategoryId is { } requestedCategoryId && !_categories.ContainsKey(requestedCategoryId))
                throw Err(Texts.KategoriaNukU, Texts.DemoKategorianEZgjedhurNukU);
            // TaxRates takes precedence over the single TaxRateId when checking. Every referenced
            // rate must exist, inactive ones included.
            foreach (var requested in r.TaxRates ?? (r.TaxRateId is { } oneRate ? [oneRate] : []))
                if (!_taxRates.ContainsKey(requested))
                    throw Err(Texts.TatimiNukU, Texts.DemoNukUDefiniuarTatimi);
            // The saved product does not keep the category's or any stored product's other fields.
            // Saving with an existing id replaces the whole entry.
            var product = new ProductDto(id ?? Guid.NewGuid(), r.CategoryId, r.Name.Trim(), r.Price,
                r.Barcode, r.TaxRateId, r.IsActive, false, TaxRates: r.TaxRates);
            _products[product.Id] = product;
            BumpMenuVersion();
            return product;
        });
#endif

    // ----- Tax rates (Od-B) -----

    public Task<IReadOnlyList<TaxRateDto>> GetTaxRatesAsync(CancellationToken ct = default)
        => Run<IReadOnlyList<TaxRateDto>>(() => _taxRates.Values.OrderBy(t => t.RatePercent).ToList());

    public Task<TaxRateDto> SaveTaxRateAsync(Guid? id, TaxRateRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            GetUser(Permission.ManageMenu);
            // An unknown id is refused, so new tax rates can only be created with a null id.
            // Categories and products, by contrast, accept any id and upsert.
            if (id is { } tid && !_taxRates.ContainsKey(tid))
                throw Err(Texts.NukUGjeTatimi, Texts.DemoNukUGjeteTatimi, HttpStatusCode.NotFound);
            var rate = new TaxRateDto(id ?? Guid.NewGuid(), r.Name.Trim(), r.RatePercent, r.IsActive);
            _taxRates[rate.Id] = rate;
            BumpMenuVersion();
            return rate;
        });

    // ----- Modifier groups -----

    public Task<IReadOnlyList<ModifierGroupDto>> GetModifierGroupsAsync(CancellationToken ct = default)
        => Run<IReadOnlyList<ModifierGroupDto>>(() => _modifierGroups.Values.OrderBy(g => g.Name).ToList());
}
