/*
 * Runs first-time setup, registers and pairs devices against licence quotas, signs users in by PIN
 * or a device in as a kitchen display, and answers identity, PIN-change, approval and
 * device-integrity requests. Every method shares the request's PosDbContext, and sets fields on
 * AuditContext before calling SaveChangesAsync. Login follows a fixed order: authenticate the
 * device by id and secret, check device and user lockouts, compare the PIN, apply licence rules,
 * record the outcome, then issue a token through CompleteLoginAsync. Two static semaphores
 * serialise their critical sections across all requests in the process: one for device
 * registration and one for quick-PIN checks. Each rejection logs a security event and saves it
 * before throwing, so the record survives the failed request.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Seed;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Permission = Galvotec.Pos.Contracts.Permission;
using DeviceKind = Galvotec.Pos.Contracts.DeviceKind;

namespace Galvotec.Pos.Server.Services;

public sealed partial class AuthService(
    PosDbContext db,
    JwtTokenService tokens,
    IpThrottle ipThrottle,
    SessionCache sessions,
    SettingsCache settings,
    AuditContext audit,
    TimeProvider time,
    IHttpContextAccessor http,
    ApprovalService approvals,
    ServerLicense license,
    IOptions<SecurityOptions> security)
{
    /// <summary>
    /// Key of the IntegrationSettings row where setup stores the default tax rate as a JSON object
    /// with a single Rate property.
    /// </summary>
    public const string DefaultTaxRateKey = "menu.default-tax-rate";

    /// <summary>Οι προεπιλεγμένοι ΦΠΑ / Pre-selected tax rates.</summary>
    private static readonly decimal[] PreselectedRates = [1m, 10m, 20m];

    /// <summary>Σειριοποιεί την εγγραφή συσκευής / Serialises device registration.</summary>
    private static readonly SemaphoreSlim DeviceRegistrationGate = new(1, 1);

    /// <summary>
    /// Reads the injected TimeProvider each time it is used, so methods copy it into a local when
    /// several steps must share one instant.
    /// </summary>
    private DateTimeOffset Now => time.GetUtcNow();

    /// <summary>
    /// The null-forgiving operator assumes a live request; outside one, the first member access
    /// throws NullReferenceException.
    /// </summary>
    private HttpContext Http => http.HttpContext!;

    /// <summary>
    /// Validates the whole request before writing anything. It then seeds data, updates settings,
    /// branch and default rate, creates the admin, stores the backup key and commits, all in one
    /// transaction.
    /// </summary>
    public async Task SetupAsync(SetupRequest request, CancellationToken ct)
    {
        // Setup is refused for any remote caller, and this check runs before the database is
        // touched.
        if (NetworkAccess.IsLocalMachine(Http.Connection.RemoteIpAddress) is false)
        {
            throw new DomainException("error.setup.local_only");
        }

        // One existing user marks setup as already done, which makes this method usable only once.
        if (await db.Users.AnyAsync(ct))
        {
            throw new DomainException("error.setup.already_configured");
        }

        // Errors are collected per field, so the client gets every problem in one response instead
        // of only the first.
        var errors = new Dictionary<string, string[]>();
        // A null passphrase becomes empty and fails the 12 to 128 character range check as a
        // validation error, not a null exception.
        var backupPassphrase = request.BackupPassphrase ?? string.Empty;
        if (backupPassphrase.Length is < 12 or > 128)
        {
            errors[nameof(SetupRequest.BackupPassphrase)] =
                [$"error.setup.backup_passphrase_length {12}"];
        }

        // A null or empty list falls back to 1, 10 and 20 percent, so the list checked below is
        // never empty.
        var requestedRates = request.TaxRatePercents is { Count: > 0 }
            ? request.TaxRatePercents
            : [.. PreselectedRates];
        // Rounding comes before the checks, so 10.004 and 10 both become 10.00 and count as
        // duplicates.
        var taxRates = requestedRates.Select(r => decimal.Round(r, 2)).ToList();
        // Rejects any rate outside 0 to 100, duplicates after rounding, or more than six rates.
        if (taxRates.Any(r => r is < 0m or > 100m) ||
            taxRates.Distinct().Count() != taxRates.Count ||
            taxRates.Count > 6)
        {
            errors[nameof(SetupRequest.TaxRatePercents)] =
                ["error.setup.tax_rates_invalid"];
        }

        // Uses the requested default if given, otherwise 10 when it is in the list, otherwise the
        // first rate. For rates 6, 13 and 24 with no default, this gives 6.
        var defaultRate = decimal.Round(
            request.DefaultTaxRatePercent
            ?? (taxRates.Contains(10m) ? 10m : taxRates.FirstOrDefault()),
            2);
        // The default must be one of the rates. A default of 24 with rates 6 and 13 is rejected.
        if (taxRates.Contains(defaultRate) is false)
        {
            errors[nameof(SetupRequest.DefaultTaxRatePercent)] =
                ["error.setup.tax_default_missing"];
        }

        // A null register name keeps the stored one; only a supplied name that is blank or
        // whitespace is an error.
        if (request.RegisterName is not null && string.IsNullOrWhiteSpace(request.RegisterName))
        {
            errors[nameof(SetupRequest.RegisterName)] =
                ["error.setup.register_empty"];
        }

        // Throws before any database write, so a failed validation leaves nothing to roll back.
        if (errors.Count > 0)
        {
            throw new RequestValidationException(errors);
        }

        // The key is derived before any database work but stored only after the changes are saved,
        // just before commit.
        var backupKey = BackupKeyRing.Derive(backupPassphrase);

        // Set before any save so the audit context carries the operation name for everything saved
        // in this request.
        audit.Operation = "op.setup.first_run";
        // Seeding, settings, admin creation and key storage share this transaction. Leaving the
        // method by an exception disposes it uncommitted, which rolls back every step.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // Συντελεστές ΦΠΑ μόνο όταν δεν υπάρχουν ήδη / Tax rates only when none exist yet
        if (await db.TaxRates.AnyAsync(ct) is false)
        {
            // Labels format each rate with "0.##" in Greek culture, so 13.50 is written as 13,5
            // after the prefix.
            db.TaxRates.AddRange(taxRates.Select(r =>
                new TaxRate("setup.tax_rate.label_prefix" + r.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("el-GR")), r)));
        }

        // The settings singleton read next uses FirstAsync, which throws if that row is absent
        // when this call returns.
        await DbSeeder.EnsureBaseDataAsync(db, request.RestaurantName, ct);

        // The variable named type holds the restaurant settings row.
        var type = await db.Settings.FirstAsync(s => s.Id == RestaurantSettings.SingletonId, ct);
        // A positive service charge turns the charge on and sets its percent. Null or zero turns
        // it off but keeps the previously stored percent.
        var configuredServiceCharge = request.ServiceChargePercent ?? 0m;
        // Update takes every field; fields the request leaves null pass the current values
        // through. The receipt header keeps an existing value and uses the restaurant name only
        // when none is set.
        type.Update(
            restaurantName: request.RestaurantName,
            currencyCode: request.CurrencyCode ?? type.CurrencyCode,
            serviceChargeEnabled: configuredServiceCharge > 0m,
            defaultServiceChargePercent: configuredServiceCharge > 0m ? configuredServiceCharge : type.DefaultServiceChargePercent,
            businessDayStartHour: request.BusinessDayStartHour ?? type.BusinessDayStartHour,
            requireOpenCashSessionForPayment: type.RequireOpenCashSessionForPayment,
            defaultRegisterName: request.RegisterName?.Trim() ?? type.DefaultRegisterName,
            receiptHeader: type.ReceiptHeader ?? request.RestaurantName,
            receiptFooter: request.ReceiptFooter ?? type.ReceiptFooter,
            pinMaxAgeDays: type.PinMaxAgeDays,
            approvalRequiredPermissions: type.ApprovalRequiredPermissions);

        // Υποκατάστημα: δημιουργία ή μετονομασία / Branch profile: create or rename
        if (string.IsNullOrWhiteSpace(request.BranchName) is false)
        {
            // With no branch profile, one is created with an automatic code. Otherwise only the
            // name changes, and the code and head office name are kept.
            var current = await db.BranchProfiles.FirstOrDefaultAsync(b => b.Id == BranchProfile.SingletonId, ct);
            if (current is null)
            {
                // BranchService comes from the request's service provider, not the constructor.
                var code = http.HttpContext!.RequestServices.GetRequiredService<BranchService>().AutomaticCode();
                db.BranchProfiles.Add(new BranchProfile(code, request.BranchName.Trim()));
            }
            else
            {
                current.Update(current.BranchCode, request.BranchName.Trim(), current.HeadOfficeName);
            }
        }

        // With default serializer options the property name stays Rate.
        var defaultRateJson = JsonSerializer.Serialize(new { Rate = defaultRate });
        // Upsert: a new row is added if the key is missing, otherwise the existing row is
        // overwritten with the new JSON, time and admin name.
        var defaultRow = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == DefaultTaxRateKey, ct);
        if (defaultRow is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(DefaultTaxRateKey, defaultRateJson, Now,
                request.AdminName));
        }
        else
        {
            defaultRow.Set(defaultRateJson, Now, request.AdminName);
        }

        // The first role flagged IsSystem becomes the admin role; FirstAsync throws if there is
        // none.
        var adminRole = await db.Roles.FirstAsync(r => r.IsSystem, ct);
        // The admin is not forced to change the PIN chosen during setup.
        var admin = new User(request.AdminName, request.AdminPin, adminRole.Id, Now, mustChangePin: false);

        db.Users.Add(admin);
        // Records the chosen setup values, including defaults resolved from the existing settings,
        // as one security event.
        db.AddSecurityEvent(
            "op.setup.first_run",
            "sec.setup",
            "setup.first_run_target",
            new
            {
                request.RestaurantName,
                request.BranchName,
                Currency = type.CurrencyCode,
                TaxRates = taxRates,
                DefaultTaxRate = defaultRate,
                ServiceCharge = configuredServiceCharge,
                BusinessDayStart = type.BusinessDayStartHour,
                Register = type.DefaultRegisterName
            });
        db.AddSecurityEvent(
            "sec.login_ok.title",
            "sec.login_ok",
            "setup.first_run_target");

        // Saves inside the transaction. If storing the backup key then throws, the commit never
        // runs and the saved rows roll back.
        await db.SaveChangesAsync(ct);

        http.HttpContext!.RequestServices.GetRequiredService<BackupKeyRing>().Set(backupKey, Now);
        await transaction.CommitAsync(ct);
        // Cleared only after commit, so the next settings read sees the new values.
        settings.Invalidate();
    }

    /// <summary>
    /// The static gate serialises every registration in the process, including pairing. Two
    /// concurrent requests therefore cannot both pass the device-count quota and insert past the
    /// limit.
    /// </summary>
    public async Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken ct)
    {
        await DeviceRegistrationGate.WaitAsync(ct);
        try
        {
            return await RegisterDeviceCoreAsync(request, ct);
        }
        finally
        {
            DeviceRegistrationGate.Release();
        }
    }

    private async Task<RegisterDeviceResponse> RegisterDeviceCoreAsync(RegisterDeviceRequest request, CancellationToken ct)
    {
        // The prefix keeps registration failures in a counter separate from device-authentication
        // failures for the same IP.
        var ipKey = "device-register:" + IpThrottle.KeyFor(Http);
        // The IP limit is checked before any PIN is compared.
        ipThrottle.EnsureCanAttempt(ipKey);
        audit.Operation = "op.device.register";

        // Every active user is loaded with its role, and PIN matching runs in memory over that
        // list.
        var users = await db.Users
            .Include(u => u.Role)
            .Where(u => u.IsActive)
            .ToListAsync(ct);

        // The approver must hold ManageSettings, be unlocked and match the manager PIN. A correct
        // PIN on a user without that permission still counts as a failure.
        var approver = users.FirstOrDefault(u =>
            u.Role is not null &&
            u.Role.Has(Permission.ManageSettings) &&
            u.IsLocked(Now) is false &&
            u.MatchesPin(request.ManagerPin));

        // A null approver covers every case with no qualifying match.
        if (approver?.Role is null)
        {
            // Η αποτυχία καταγράφεται και μετρά κατά του ορίου / The failure is logged and counts against the limit
            ipThrottle.RegisterFailure(ipKey);
            db.AddSecurityEvent(
                "sec.device.reject.title",
                "sec.device",
                "unknown",
                new { Ip = IpThrottle.KeyFor(Http), DeviceName = request.DeviceName });

            // The rejection event is saved before throwing so the attempt stays in the log.
            await db.SaveChangesAsync(ct);
            throw new DomainException("error.auth.invalid");
        }

        // Reports success to the throttle for this IP key once a valid approver is found.
        ipThrottle.RegisterSuccess(ipKey);
        audit.UserId = approver.Id;
        audit.UserName = approver.Name;

        // The operation context gets local time, while lockout checks use UTC from Now.
        var operation = new OpContext(
            approver.Id,
            approver.Name,
            approver.Role.Permissions,
            time.GetLocalNow());

        // Licence and quota checks run after approval and still inside the gate, so the count they
        // read cannot change before the insert.
        await EnsureCanAddDeviceCoreAsync(request.Kind, ct);

        // Device.Register yields the entity and its secret; the secret goes back to the caller
        // with the new id.
        var (device, secret) = Device.Register(request.DeviceName, request.Kind, operation);
        db.Devices.Add(device);
        await db.SaveChangesAsync(ct);
        return new RegisterDeviceResponse(device.Id, secret, device.Name);
    }

    /// <summary>
    /// Εγγραφή συσκευής με έγκριση από ήδη συνδεδεμένο χρήστη / Registers a device approved by an already known user.
    /// </summary>
    public async Task<RegisterDeviceResponse> RegisterPairedDeviceAsync(
        Guid approverUserId, string deviceName, DeviceKind kind, string? remoteIp, CancellationToken ct)
    {
        // Pairing shares the registration gate, so paired and PIN-approved registrations cannot
        // interleave their quota checks.
        await DeviceRegistrationGate.WaitAsync(ct);
        try
        {
            audit.Operation = "op.device.pair";

            // No PIN is checked here: the approver id is taken as given, and the user must exist,
            // be active, be unlocked and hold ManageSettings.
            var approver = await db.Users.Include(user => user.Role)
                .FirstOrDefaultAsync(user => user.Id == approverUserId, ct);
            if (approver?.Role is null || approver.IsActive is false
                || approver.IsLocked(Now) || approver.Role.Has(Permission.ManageSettings) is false)
            {
                throw new DomainException("error.device.approver_invalid");
            }

            audit.UserId = approver.Id;
            audit.UserName = approver.Name;

            await EnsureCanAddDeviceCoreAsync(kind, ct);

            var operation = new OpContext(approver.Id, approver.Name, approver.Role.Permissions,
                time.GetLocalNow());

            var (device, secret) = Device.Register(deviceName, kind, operation);
            db.Devices.Add(device);
            // The event records the remote IP the caller passed, which may be null.
            db.AddSecurityEvent("op.device.pair", "sec.device",
                device.Id.ToString(), new { Device = device.Name, Kind = kind.ToString(), RemoteIp = remoteIp });
            await db.SaveChangesAsync(ct);
            return new RegisterDeviceResponse(device.Id, secret, device.Name);
        }
        finally
        {
            DeviceRegistrationGate.Release();
        }
    }

    /// <summary>
    /// Public entry to the same licence and quota checks, without taking the registration gate.
    /// </summary>
    public Task EnsureCanAddDeviceAsync(DeviceKind kind, CancellationToken ct)
        => EnsureCanAddDeviceCoreAsync(kind, ct);

    /// <summary>
    /// With a non-operational licence, registration is allowed only while no device is active.
    /// Otherwise the licence must allow device management, the kind's module must be licensed, and
    /// both the overall cap and the per-kind cap must have room.
    /// </summary>
    private async Task EnsureCanAddDeviceCoreAsync(DeviceKind kind, CancellationToken ct)
    {
        var status = license.Current;
        // Only active devices count toward quotas, so deactivated devices free their slot.
        var activeDevices = await db.Devices.CountAsync(device => device.IsActive, ct);
        if (status.IsOperational is false)
        {
            // Example: a non-operational licence with zero active devices returns here, letting
            // the first device register.
            if (activeDevices > 0)
            {
                throw ServerLicense.LockException(status);
            }

            return;
        }

        if (status.Capabilities.CanManage is false)
        {
            throw new DomainException("license.device.cannot_manage", "devices");
        }

        EnforceDeviceLicense(kind);
        var maximumDevices = status.Limits.MaxTerminals;
        // A cap of zero or less means no overall limit. With a cap of 3 and 3 active devices, a
        // fourth is rejected with the generic terminal wording.
        if (maximumDevices > 0 && activeDevices >= maximumDevices)
        {
            throw DeviceQuota(maximumDevices, null);
        }

        await EnsureDeviceKindQuotaAsync(db, license, kind, ct);
    }

    /// <summary>
    /// Static so it can be called with any context and licence. It skips per-kind limits when there
    /// are no rights or the licence is a trial.
    /// </summary>
    public static async Task EnsureDeviceKindQuotaAsync(PosDbContext db, ServerLicense license, DeviceKind kind, CancellationToken ct)
    {
        var quotaRights = license.Rights;
        if (quotaRights is null || license.Current.IsTrial)
        {
            return;
        }

        // Kinds not listed map to 0, which the next check treats as unlimited.
        var kindLimit = kind switch
        {
            DeviceKind.Desktop => quotaRights.Desktops,
            DeviceKind.KitchenDisplay => quotaRights.KitchenDisplays,
            DeviceKind.WaiterHandheld => quotaRights.WaiterTerminals,
            _ => 0
        };

        if (kindLimit <= 0)
        {
            return;
        }

        var kindCount = await db.Devices
            .CountAsync(device => device.IsActive && device.Kind == kind, ct);
        // Example: with a limit of 2 desktops and 2 active, a third desktop is rejected.
        if (kindCount >= kindLimit)
        {
            throw DeviceQuota(kindLimit, kind);
        }
    }

    /// <summary>
    /// Builds the quota error with the limit and the plural and singular term keys for the kind. A
    /// null or unlisted kind uses the generic terminal terms.
    /// </summary>
    public static DomainException DeviceQuota(int limit, DeviceKind? kind)
        => kind switch
        {
            DeviceKind.Desktop => new DomainException("license.quota.device", limit,
                "license.term.desktop.plural", "license.term.desktop.singular"),
            DeviceKind.KitchenDisplay => new DomainException("license.quota.device", limit,
                "license.term.kitchen.plural", "license.term.kitchen.singular"),
            DeviceKind.WaiterHandheld => new DomainException("license.quota.device", limit,
                "license.term.handheld.plural", "license.term.handheld.singular"),
            _ => new DomainException("license.quota.device", limit,
                "license.term.terminal.plural", "license.term.terminal.singular")
        };

    /// <summary>Δικαιώματα ενοτήτων ανά είδος συσκευής / Module rights per device kind.</summary>
    private void EnforceDeviceLicense(DeviceKind kind)
    {
        // Kitchen displays and handhelds require their module only while the licence is
        // accessible. Desktops and other kinds need no module here.
        switch (kind)
        {
            case DeviceKind.KitchenDisplay:
                if (license.Current.IsAccessible)
                {
                    license.RequireModule(LicenseModule.KitchenDisplay);
                }

                break;
            case DeviceKind.WaiterHandheld:
                if (license.Current.IsAccessible)
                {
                    license.RequireModule(LicenseModule.WaiterTerminal);
                }

                break;
        }
    }

    /// <summary>Όταν η άδεια δεν είναι προσβάσιμη αλλά επιτρέπει κλείσιμο με PIN διευθυντή, δέχεται μόνο
    /// σύνδεση εργασίας σε επιτραπέζια συσκευή με περιορισμένο εύρος / When the licence is not accessible
    /// but allows close-out with a manager PIN, only a work login on a desktop host is accepted, with a
    /// restricted scope. Returns null while the licence is accessible.</summary>
    private async Task<string?> CheckClosureAuthorityAsync(
        User user, Device device, LoginPurpose purpose, CancellationToken ct)
    {
        // Returns null, leaving the login unrestricted, when the licence is accessible or when
        // close-out with a manager PIN is not offered.
        var status = license.Current;
        if (status.IsAccessible || status.Capabilities.CanCloseOutWithManagerPin is false)
        {
            return null;
        }

        // The error tells a still-operational licence apart from one that blocks logins.
        var message = status.IsOperational
            ? "error.auth.wrong_pin"
            : "error.license.login_blocked";
        audit.UserId = user.Id;
        audit.UserName = user.Name;
        // Allowed only for a close-out purpose, on a desktop device, by a user whose role holds
        // ManageSettings.
        var closureOk = purpose == LoginPurpose.CloseOut
                        && device.Kind == DeviceKind.Desktop
                        && user.Role.Permissions.Contains(Permission.ManageSettings);
        db.AddSecurityEvent(
            closureOk
                ? "sec.closure.login.title"
                : "sec.login.reject.title",
            "sec.login",
            user.Id.ToString(),
            new
            {
                State = status.State.ToString(),
                Purpose = purpose.ToString(),
                DeviceType = device.Kind.ToString()
            });
        // The event is saved whether or not the login is then rejected.
        await db.SaveChangesAsync(ct);
        if (closureOk is false)
        {
            throw new DomainException(message, status.Message);
        }

        // This scope goes into the token, and CompleteLoginAsync gives scoped logins a two-hour
        // lifetime.
        return PosClaimTypes.LicenseScopeCloseOut;
    }

    /// <summary>
    /// Device credentials are checked before the list is returned. The list holds active users
    /// sorted by name with their role names, read without tracking.
    /// </summary>
    public async Task<IReadOnlyList<LoginUserDto>> LoginUsersAsync(Guid deviceId, string deviceSecret, CancellationToken ct)
    {
        await RequireDeviceAsync(deviceId, deviceSecret, ct, tracking: false);

        return await db.Users
            .AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.Name)
            .Select(u => new LoginUserDto(u.Id, u.Name, u.Role.Name))
            .ToListAsync(ct);
    }

    /// <summary>
    /// PIN login either checks the PIN of the chosen user or, with no user chosen, finds the user
    /// by PIN alone. Successful logins are recorded before the token is issued.
    /// </summary>
    public async Task<LoginResponse> PinLoginAsync(PinLoginRequest request, CancellationToken ct)
    {
        // Captured once, so the lockout checks and the recorded login share the same instant.
        var now = Now;
        // Tracking is needed because the device's PIN counters change and are saved.
        var device = await RequireDeviceAsync(request.DeviceId, request.DeviceSecret, ct, tracking: true);
        audit.DeviceId = device.Id;
        audit.Operation = "op.login";

        // The device-level lockout is checked before any user is looked up.
        device.EnsureCanAttempt(now);

        User matched;
        if (request.UserId is { } userId)
        {
            var user = await db.Users
                .Include(u => u.Role)
                .FirstOrDefaultAsync(u => u.Id == userId, ct);

            if (user is null)
            {
                // For an id with no user, a separate counter keyed by that id still enforces a
                // lockout, records a failure and yields a PinAttemptException of the same shape as
                // a real user's.
                var phantom = http.HttpContext!.RequestServices.GetRequiredService<PhantomPinAttempts>();
                phantom.EnsureCanAttempt(userId, now);
                var (phantomFailures, phantomLockedUntil) = phantom.RegisterFailure(userId, now);
                await RegisterPinFailureAsync(device, null, ct);
                // 5 is the per-user attempt limit; PinLockedException pairs it with the device's
                // limit of 10.
                throw PinLockedException(now, (phantomFailures, phantomLockedUntil, 5), device);
            }

            // The user's lockout is checked before the PIN is compared, so a locked user fails
            // even with the right PIN.
            user.EnsureCanAttempt(now);
            if (user.MatchesPin(request.Pin) is false)
            {
                await RegisterPinFailureAsync(device, user, ct);
                throw PinLockedException(now,
                    (user.FailedPinAttempts, user.LockedUntil, 5), device);
            }

            matched = user;
        }
        else
        {
            matched = await FindUserByPinAsync(device, now, request.Pin, ct);
        }

        // A user whose role did not load cannot be signed in.
        if (matched.Role is null)
        {
            throw new DomainException("error.user.not_found");
        }

        // Runs only after the PIN has matched. It may throw, or it may return a scope that limits
        // the token.
        var closureOnly = await CheckClosureAuthorityAsync(matched, device, request.Purpose, ct);

        // Module rights for the device kind are rechecked at every login, not only at
        // registration.
        EnforceDeviceLicense(device.Kind);
        matched.RecordLogin(now);
        device.RegisterSuccessfulPin(now);
        audit.UserId = matched.Id; audit.UserName = matched.Name;
        db.AddSecurityEvent("op.login", "sec.login", matched.Id.ToString());
        await db.SaveChangesAsync(ct);

        // GetService returns null when the runner is not registered, and then no auto-close is
        // started.
        http.HttpContext!.RequestServices.GetService<DayAutoCloseRunner>()?.Start(matched.Id, matched.Name, device.Id);
        return await CompleteLoginAsync(matched, device.Id, ct, closureOnly);
    }

    /// <summary>
    /// Quick sign-in: with no user chosen, the PIN alone picks the active user, and only while quick
    /// sign-in is on. A miss counts against the device's own quick-PIN attempt stream, so a terminal
    /// cannot try PINs without limit; one gate serialises the whole check.
    /// </summary>
    private async Task<User> FindUserByPinAsync(Device device, DateTimeOffset now, string pin, CancellationToken ct)
    {
        // When quick sign-in is off, the caller gets the same error as a wrong PIN.
        if (!await QuickPinLogin.IsEnabledAsync(db, ct))
            throw new DomainException("error.auth.wrong_pin");
        await QuickPinLogin.Gate.WaitAsync(ct);
        try
        {
            // The device's quick-PIN attempt state is loaded and its lockout enforced before any
            // PIN is compared.
            var attempts = await QuickPinLogin.LoadAttemptsAsync(db, device.Id, ct);
            attempts.EnsureCanAttempt(now);
            var users = await db.Users.Include(u => u.Role).Where(u => u.IsActive).ToListAsync(ct);
            var user = users.FirstOrDefault(u => u.MatchesPin(pin));
            // The row key is the prefix plus the device id in "N" format: 32 hex digits without
            // hyphens.
            var key = QuickPinLogin.AttemptsKeyPrefix + device.Id.ToString("N");
            // A miss stores the incremented failure state, while a hit resets it to None. Web
            // defaults give camel-case property names.
            var json = JsonSerializer.Serialize(user is null ? attempts.Failure(now) : QuickPinLogin.Attempts.None,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == key, ct);
            if (row is null)
                db.IntegrationSettings.Add(new IntegrationSetting(key, json, now, device.Name));
            else
                row.Set(json, now, device.Name);
            // On a miss, RegisterPinFailureAsync saves the attempts row together with the device
            // failure, then the wrong-PIN error is thrown.
            if (user is null)
            {
                await RegisterPinFailureAsync(device, null, ct);
                throw new DomainException("error.auth.wrong_pin");
            }
            // On a hit, the reset is saved before the user's own lockout is checked, so a locked
            // user still clears the device's quick-PIN failures.
            await db.SaveChangesAsync(ct);
            user.EnsureCanAttempt(now);
            return user;
        }
        finally
        {
            QuickPinLogin.Gate.Release();
        }
    }

    /// <summary>
    /// Either argument may be null. The event targets the user id, otherwise the device id,
    /// otherwise "unknown", and falls under the device category when no user is given.
    /// </summary>
    private async Task RegisterPinFailureAsync(Device? device, User? user, CancellationToken ct)
    {
        var now = Now;
        device?.RegisterFailedPin(now);
        user?.RegisterFailure(now);
        db.AddSecurityEvent("sec.login.reject", user is null ? "sec.device" : "sec.login",
            (user?.Id ?? device?.Id)?.ToString() ?? "unknown");
        await db.SaveChangesAsync(ct);
    }

    private static PinAttemptException PinLockedException(
        DateTimeOffset now, (int Failures, DateTimeOffset? LockedUntil, int MaxAttempts)? user, Device device)
    {
        // Passes the optional user tuple and the device tuple, whose limit is 10, to
        // PinAttemptMath to produce one failure count and lock time.
        var (failures, lockedUntil) = PinAttemptMath.Combine(now, user,
            (device.FailedPinAttempts, device.LockedUntil, 10));
        return new PinAttemptException(failures, lockedUntil);
    }

    /// <summary>Εκδίδει το token σύνδεσης· φορητές συσκευές παίρνουν τη ρυθμισμένη διάρκεια και οι
    /// περιορισμένες συνδέσεις δύο ώρες / Issues the login token; handheld devices get the configured
    /// lifetime and restricted logins two hours.</summary>
    private async Task<LoginResponse> CompleteLoginAsync(
        User user, Guid deviceId, CancellationToken ct, string? licenseScope = null)
    {
        var restaurant = await settings.GetAsync(db, ct);
        // A PIN change is demanded when the user is flagged or the PIN is older than the
        // configured maximum age.
        var mustChange = user.MustChangePin || user.IsPinExpired(Now, restaurant.PinMaxAgeDays);
        // The device kind is read fresh and is null if the device no longer exists.
        var kind = await db.Devices.AsNoTracking()
            .Where(device => device.Id == deviceId)
            .Select(device => (DeviceKind?)device.Kind)
            .FirstOrDefaultAsync(ct);

        // Handhelds take precedence: the configured hours are clamped to 0.25 to 24, so 48 becomes
        // 24 and 0.1 becomes 0.25. Other scoped logins get two hours, and a null lifetime leaves
        // the choice to the token service.
        TimeSpan? lifetime = kind == DeviceKind.WaiterHandheld
            ? TimeSpan.FromHours(Math.Clamp(security.Value.HandheldTokenLifetimeHours, 0.25, 24))
            : licenseScope is not null ? TimeSpan.FromHours(2) : null;
        var (token, expiresAt) = tokens.Create(user, user.Role, deviceId, mustChange, lifetime, licenseScope);

        return new LoginResponse(token, expiresAt, await MeAsync(user, deviceId, ct), mustChange);
    }

    /// <summary>Σύνδεση οθόνης κουζίνας με τα στοιχεία της συσκευής / Opens a kitchen display
    /// session with the device's own credentials.</summary>
    public async Task<LoginResponse> DeviceSessionAsync(DeviceSessionRequest request, CancellationToken ct)
    {
        // Only kitchen displays may open a device session, and unlike PIN login the module is
        // required whatever the licence state.
        var device = await RequireDeviceAsync(request.DeviceId, request.DeviceSecret, ct, tracking: true);
        if (device.Kind != DeviceKind.KitchenDisplay)
        {
            throw new DomainException("error.device.invalid");
        }

        license.RequireModule(LicenseModule.KitchenDisplay);

        audit.DeviceId = device.Id;
        audit.UserName = device.Name;
        audit.Operation = "op.device.session";

        var now = Now;
        device.Touch(now);
        // The stamp is rotated and saved first, then the device's cached session is dropped, so
        // later lookups cannot rely on the old stamp.
        device.RotateSessionStamp();
        db.AddSecurityEvent("op.device.session", "sec.device", device.Id.ToString());
        await db.SaveChangesAsync(ct);
        sessions.InvalidateDeviceSession(device.Id);

        // The configured lifetime is clamped to 15 minutes to 24 hours.
        var lifetime = TimeSpan.FromHours(Math.Clamp(security.Value.KitchenDeviceTokenLifetimeHours, 0.25, 24));
        var (token, expiresAt) = tokens.CreateDeviceSession(device, lifetime);
        return new LoginResponse(token, expiresAt, DisplayIdentity(device), MustChangePin: false);
    }

    /// <summary>
    /// A fixed identity for kitchen displays: an empty role id, only the KitchenDisplay permission,
    /// no approval-required permissions, null discount and comp limits, and the device id.
    /// </summary>
    private static CurrentUserDto DisplayIdentity(Device device) => new(
        device.Id,
        device.Name,
        Guid.Empty,
        "role.kitchen_display",
        [Galvotec.Pos.Contracts.Permission.KitchenDisplay],
        [],
        null,
        null,
        device.Id);

    public async Task<CurrentUserDto> MeAsync(CancellationToken ct)
    {
        // Device-session principals get the display identity; every other principal is resolved as
        // a user.
        if (http.HttpContext!.User.IsDeviceSession())
        {
            var deviceId = http.HttpContext.User.GetDeviceId();
            var device = await db.Devices.AsNoTracking()
                .FirstOrDefaultAsync(candidate => candidate.Id == deviceId, ct)
                ?? throw new DomainException("error.user.not_found");
            return DisplayIdentity(device);
        }

        var userId = http.HttpContext.User.GetUserId();

        var user = await db.Users
            .AsNoTracking()
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new DomainException("error.user.not_found");

        return await MeAsync(user, http.HttpContext.User.GetDeviceId(), ct);
    }

    /// <summary>Ταυτότητα για ήδη φορτωμένο χρήστη / Identity for an already loaded user.</summary>
    private async Task<CurrentUserDto> MeAsync(User user, Guid deviceId, CancellationToken ct)
    {
        // Expects the role to be loaded. Approval-required permissions come from the cached
        // restaurant settings, not from the role.
        var role = user.Role;
        var restaurant = await settings.GetAsync(db, ct);
        return new CurrentUserDto(
            user.Id,
            user.Name,
            role.Id,
            role.Name,
            Mapping.ToDto(role.Permissions),
            Mapping.ToDto(restaurant.ApprovalRequiredPermissions),
            role.MaxDiscountPercent,
            role.DailyCompLimit,
            deviceId);
    }

    /// <summary>
    /// Uses the same lockout rules as PIN login, refuses a PIN already used by another active user,
    /// invalidates every session, then issues a fresh token.
    /// </summary>
    public async Task<LoginResponse> ChangePinAsync(ChangePinRequest request, CancellationToken ct)
    {
        var userId = http.HttpContext!.User.GetUserId();
        var deviceId = http.HttpContext.User.GetDeviceId();

        var user = await db.Users
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new DomainException("error.user.not_found");

        audit.UserId = user.Id;
        audit.UserName = user.Name;
        audit.DeviceId = deviceId;
        audit.Operation = "op.pin.change";

        // Ο ίδιος μηχανισμός per-user κλειδώματος όπως στο PIN-login/Same per-user
        // lockout as in PIN login: `ChangeOwnPin` verifies PINs and must not be
        // an unlimited attack oracle just because the session JWT is valid.
        var now = Now;
        user.EnsureCanAttempt(now);

        if (user.MatchesPin(request.CurrentPin) is false)
        {
            // The device is loaded only on failure, to count the miss against it; a null device
            // still records the user failure.
            var device = await db.Devices.FirstOrDefaultAsync(candidate => candidate.Id == deviceId, ct);
            await RegisterPinFailureAsync(device, user, ct);
            throw new DomainException("error.auth.invalid");
        }

        // Uniqueness is checked against other active users before the PIN is changed.
        await EnsurePinUniqueAsync(request.NewPin, user.Id, ct);

        user.ChangeOwnPin(request.CurrentPin, request.NewPin, now);
        await db.SaveChangesAsync(ct);

        // Ακύρωση όλων των παλαιών συνεδριών/Invalidate all old sessions.
        sessions.InvalidateAll();

        // A new token is issued because the session invalidation above covers the caller's own
        // session.
        return await CompleteLoginAsync(user, deviceId, ct);
    }

    /// <summary>
    /// The approval PIN is checked by ApprovalService for the caller's device, then the approver
    /// must also hold the requested permission.
    /// </summary>
    public async Task<VerifyApprovalResponse> VerifyApprovalAsync(VerifyApprovalRequest request, CancellationToken ct)
    {
        audit.UserId = http.HttpContext!.User.GetUserId();
        audit.DeviceId = http.HttpContext.User.GetDeviceId();
        audit.Operation = "op.approval.verify";

        var approver = await approvals.VerifyAsync(
            request.Pin,
            http.HttpContext.User.GetDeviceId(),
            ct);

        if (approver.Permissions.Contains(request.Permission) is false)
        {
            throw new DomainException("error.auth.no_permission");
        }

        return new VerifyApprovalResponse(approver.UserId, approver.UserName, request.Permission);
    }

    /// <summary>
    /// Compares the PIN in memory against every active user except the given id. A null id matches
    /// no user id, so all active users are checked.
    /// </summary>
    public async Task EnsurePinUniqueAsync(string pin, Guid? exceptUserId, CancellationToken ct)
    {
        var users = await db.Users
            .AsNoTracking()
            .Where(u => u.IsActive && u.Id != exceptUserId)
            .ToListAsync(ct);

        if (users.Any(u => u.MatchesPin(pin)))
        {
            throw new DomainException("error.user.pin_taken");
        }
    }

    /// <summary>
    /// An unknown id and a wrong secret give the same error. Both count a failure under the IP's
    /// device-auth key and save an event. No throttle limit is checked here.
    /// </summary>
    private async Task<Device> RequireDeviceAsync(Guid deviceId, string secret, CancellationToken ct, bool tracking)
    {
        var device = await (tracking ? db.Devices : db.Devices.AsNoTracking())
            .FirstOrDefaultAsync(d => d.Id == deviceId, ct);

        if (device is null || device.VerifySecret(secret) is false)
        {
            var key = "device-auth:" + IpThrottle.KeyFor(Http);
            ipThrottle.RegisterFailure(key);
            db.AddSecurityEvent(
                "sec.device.auth_fail.title",
                "sec.device",
                deviceId.ToString(),
                new { Ip = IpThrottle.KeyFor(Http) });
            await db.SaveChangesAsync(ct);
            throw new DomainException("error.device.invalid");
        }

        return device;
    }

    /// <summary>Καταγράφει την αναφορά ακεραιότητας μιας συσκευής, με συμβάν ασφαλείας όταν η αναφορά
    /// δεν είναι αξιόπιστη, και επιστρέφει τον τρέχοντα περιορισμό άδειας / Records a device's integrity
    /// report, logging a security event when it is not trustworthy, and returns the current licence
    /// restriction.</summary>
    public async Task<DeviceIntegrityReportResponse> ReportDeviceIntegrityAsync(
        DeviceIntegrityReportRequest request, CancellationToken ct)
    {
        // The device must authenticate with its secret before its report is accepted.
        var device = await RequireDeviceAsync(request.DeviceId, request.DeviceSecret, ct, tracking: true);
        var monitor = http.HttpContext!.RequestServices.GetRequiredService<TamperMonitor>();

        // Only these three flags or a verdict other than Verified trigger the event; a debug build
        // alone does not.
        var reportedTampering = request.IntegrityFailed || request.AuthenticodeInvalid || request.DebuggerAttached;
        if (reportedTampering || request.Verdict != DeviceIntegrityVerdict.Verified)
        {
            audit.DeviceId = device.Id;
            audit.UserName = device.Name;
            audit.Operation = "error.integrity.blocked";
            db.AddSecurityEvent(
                "error.integrity.blocked",
                "sec.device",
                device.Id.ToString(),
                new
                {
                    Verdict = request.Verdict.ToString(),
                    request.IntegrityFailed,
                    request.AuthenticodeInvalid,
                    request.DebuggerAttached,
                    request.DebugBuild,
                    request.AppVersion
                });
        }

        // The device is touched and saved whether or not the report raised an event.
        device.Touch(Now);
        await db.SaveChangesAsync(ct);

        // The monitor is notified only after the save.
        await monitor.ReportDeviceAsync(device.Id, device.Name, request);

        var status = license.Current;
        // Always reports acceptance, plus the licence restriction flag and its message only when
        // restricted.
        return new DeviceIntegrityReportResponse(
            true,
            status.IsRestricted,
            status.IsRestricted ? status.Message : null);
    }
}
