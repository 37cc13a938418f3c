/*
 * Simulates in memory the backup, customer account payment, device unlock and cash drawer calls,
 * so the desktop client can run without a server. Backup calls share the `_backups` list and
 * `_backupSettings`: `CreateBackupAsync` and `ImportBackupAsync` append entries, while
 * `GetBackupsAsync`, `DownloadBackupAsync` and `RestoreBackupAsync` read entries from it by file
 * name. Cash calls share `_activeCashSession`, which `OpenCashSessionAsync` sets and
 * `CloseCashSessionAsync` moves into `ClosedSessions` and clears. A session must therefore be
 * opened before movements or a close can name its id. Each call checks a permission before it
 * changes any state.
 */
using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<DeviceDto> UnlockDeviceAsync(Guid deviceId, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.ManageSettings);
            // The stored record is never changed in place; a copy with `IsLocked` cleared replaces
            // it under the same id, and that copy is returned.
            if (!Devices().TryGetValue(deviceId, out var d))
                throw Fail("Device not found.", "الجهاز غير موجود", HttpStatusCode.NotFound);
            var dto = d with { IsLocked = false };
            Devices()[dto.Id] = dto;
            return dto;
        });

    public Task<CustomerDto> TakeAccountPaymentAsync(Guid customerId, AccountPaymentRequest r, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.OwnerCash);
            // Every check runs before anything is written, so a rejected payment leaves the
            // balance and both payment records untouched.
            if (!Customers.TryGetValue(customerId, out var c))
                throw Fail("Customer not found.", "العميل غير موجود", HttpStatusCode.NotFound);
            if (!c.IsAccountEnabled)
                throw Fail("Customer account not enabled.", "لم يتم تفعيل حساب العميل", HttpStatusCode.UnprocessableEntity);
            if (r.Amount <= 0)
                throw Fail("Amount must be positive.", "المبلغ يجب أن يكون موجباً", HttpStatusCode.BadRequest);
            // A payment lowers the account balance; for example, a balance of 500 with a payment
            // of 120 becomes 380.
            c = c with { AccountBalance = c.AccountBalance - r.Amount };
            Customers[c.Id] = c;
            // The payment goes to the assertable `AccountPayments` list and is also passed to
            // `RecordAccountPayment`.
            AccountPayments.Add((c.Id, r.Amount, r.Note));
            RecordAccountPayment(c.Id, r);
            return c;
        });

    /// <summary>Every account payment the demo surface recorded (customer, amount, note).</summary>
    public List<(Guid CustomerId, decimal Amount, string? Note)> AccountPayments { get; } = [];

    /// <summary>When true, <see cref="CreateBackupAsync"/> fails (drives the unhealthy warning).</summary>
    public bool SimulateBackupFailure { get; set; }

    /// <summary>When true, every created backup carries a companion user-files archive.</summary>
    public bool SimulateFilesBackup { get; set; }

    /// <summary>File names handed to <see cref="ImportBackupAsync"/>.</summary>
    public List<string> ImportedFiles { get; } = [];

    public Task<IReadOnlyList<BackupEntryDto>> GetBackupsAsync(CancellationToken ct = default) =>
        Unit(() => (IReadOnlyList<BackupEntryDto>)_backups);

    public Task<BackupEntryDto> CreateBackupAsync(CreateBackupNowRequest r, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.ManageSettings);

            // A simulated failure marks settings unhealthy and keeps the previous `LastSuccessAt`.
            // It publishes a health event when `_realtime` is set, then throws without adding an
            // entry.
            if (SimulateBackupFailure)
            {
                _backupSettings = _backupSettings with
                {
                    Healthy = false,
                    LastError = "Backup upload failed (simulated).",
                };
                _realtime?.Publish(new BackupHealthEvent(
                    false,
                    _backupSettings.LastSuccessAt,
                    "النسخة الاحتياطية المقرّرة فشلت",
                    DateTimeOffset.Now));
                throw Fail("Backup upload failed.", "فشل رفع النسخة الاحتياطية", HttpStatusCode.BadGateway);
            }

            var now = DateTimeOffset.Now;
            // The key kind is picked in priority order: a password in the request wins, then a
            // stored passphrase, and otherwise the machine key.
            var kind = r.Password is not null ? BackupKeyKind.Password
                : _backupSettings.HasPassphrase ? BackupKeyKind.Passphrase
                : BackupKeyKind.Machine;
            // Produces names of the form `galvotec-<timestamp>-manual-device.k16` for the machine
            // key, or `...-manual-user.k16` for a password or passphrase.
            var file = $"galvotec-{now:yyyy-MM-dd-HH-mm-ss}-manual-"
                + $"{(kind == BackupKeyKind.Machine ? "device" : "user")}.k16";
            // The reported size grows with the list; with two existing entries it is 19,100,000 +
            // 2 × 37,000 = 19,174,000. The companion archive name reuses the backup name without
            // its extension.
            var entry = new BackupEntryDto(
                file, 19_100_000 + _backups.Count * 37_000, now,
                BackupKind.Scheduled, kind,
                InExternalDirectory: _backupSettings.ExternalDirectory is not null,
                FilesFileName: SimulateFilesBackup ? $"{Path.GetFileNameWithoutExtension(file)}.files.kod" : null);
            _backups.Add(entry);
            // A success clears any earlier simulated failure, so settings turn healthy again.
            _backupSettings = _backupSettings with
            {
                LastSuccessAt = now,
                LastError = null,
                Healthy = true,
            };
            return entry;
        });

    public Task<BackupSettingsDto> GetBackupSettingsAsync(CancellationToken ct = default) =>
        Unit(() => _backupSettings);

    public Task<BackupSettingsDto> SaveBackupSettingsAsync(UpdateBackupSettingsRequest r, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.ManageSettings);
            BackupSettingsStore();
            // A non-empty passphrase must have at least 12 characters; lengths 1 to 11 are
            // rejected, while null and empty pass this check.
            if (r.Passphrase is { Length: > 0 and < 12 })
                throw Fail("Passphrase is too short.", "كلمة السر قصيرة جداً", HttpStatusCode.BadRequest);
            // Once a passphrase exists, any non-null value is refused here, an empty string
            // included. Only null keeps the stored passphrase untouched.
            if (r.Passphrase is not null && _backupSettings.HasPassphrase)
                throw Fail("Passphrase already set; use the rotate endpoint.",
                           "كلمة السر مضبوطة مسبقاً — استخدم تدوير كلمة السر", HttpStatusCode.BadRequest);
            // The passphrase text is stored only when non-empty. `HasPassphrase` keeps its value
            // for null and becomes true for a non-empty string.
            if (r.Passphrase is { Length: > 0 }) _backupPassphrase = r.Passphrase;
            _backupSettings = _backupSettings with
            {
                DailyTime = r.DailyTime,
                ExternalDirectory = string.IsNullOrWhiteSpace(r.ExternalDirectory) ? null : r.ExternalDirectory.Trim(),
                HasPassphrase = r.Passphrase is null ? _backupSettings.HasPassphrase : r.Passphrase.Length > 0,
            };
            return _backupSettings;
        });

    /// <summary>Restore calls served (assertable).</summary>
    public int Restores { get; private set; }

    public Task DownloadBackupAsync(string fileName, Stream destination, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.ManageSettings);
            // A download may name either a backup file or its companion user-files archive.
            if (!_backups.Any(b => b.FileName == fileName || b.FilesFileName == fileName))
                throw Fail("Backup not found.", "النسخة غير موجودة", HttpStatusCode.NotFound);
            // The stream receives the fixed header bytes followed by 1024 zero bytes, whichever
            // file was named.
            destination.Write("K16BAK02"u8);
            destination.Write(new byte[1024]);
            return true;
        });

    public Task<BackupImportResultDto> ImportBackupAsync(Stream source, string fileName, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.ManageSettings);
            var now = DateTimeOffset.Now;
            // Non-seekable streams cannot report a length, so 1024 bytes is reported for them.
            var size = source.CanSeek ? source.Length : 1024L;
            ImportedFiles.Add(fileName);
            // An imported entry always gets a generated import name and the passphrase key kind,
            // whatever the uploaded file was.
            var entry = new BackupEntryDto(
                $"galvotec-{now:yyyy-MM-dd-HH-mm-ss}-import.k16", size, now,
                BackupKind.Scheduled, BackupKeyKind.Passphrase, false, null);
            // A user-files archive is reported against itself and not listed.
            if (fileName.EndsWith(BackupFilesSuffix, StringComparison.OrdinalIgnoreCase))
                return new BackupImportResultDto(entry with
                {
                    FileName = fileName,
                    FilesFileName = fileName,
                }, null);
            // Only a regular backup import is appended, and the result returns the generated name
            // rather than the uploaded one.
            _backups.Add(entry);
            return new BackupImportResultDto(entry, null);
        });

    public Task<RestoreBackupResultDto> RestoreBackupAsync(RestoreBackupRequest r, string? approvalPin, CancellationToken ct = default) =>
        Unit(() =>
        {
            // Restoring needs the settings permission plus the extra approval step that the third
            // argument requests.
            RequirePermission(Permission.ManageSettings, approvalPin, true);
            if (!r.Confirm) throw Fail("Confirm restore.", "أكّد الاستعادة", HttpStatusCode.BadRequest);
            // The lookup matches only the main backup file name, so a companion archive name is
            // reported as not found.
            var src = _backups.FirstOrDefault(b => b.FileName == r.FileName);
            if (src is null) throw Fail("Backup not found.", "النسخة غير موجودة", HttpStatusCode.NotFound);
            // Only password-keyed backups require a password here; passphrase and machine-keyed
            // ones restore without one.
            if (src.KeyKind == BackupKeyKind.Password && string.IsNullOrEmpty(r.Password))
                throw Fail("This backup needs its password.", "هذه النسخة تحتاج كلمة السر", HttpStatusCode.UnprocessableEntity);
            var now = DateTimeOffset.Now;
            // Before every restore a pre-restore safety entry is added, with a fixed size of
            // 19,000,000 and the machine key kind. Its name is returned alongside the restored
            // file.
            var safety = new BackupEntryDto(
                $"galvotec-{now:yyyy-MM-dd-HH-mm-ss}-pre-restore.k16", 19_000_000L, now,
                BackupKind.PreRestore, BackupKeyKind.Machine, false, null);
            _backups.Add(safety);
            Restores++;
            return new RestoreBackupResultDto(src.FileName, safety.FileName, now,
                "تمت الاستعادة — أعد تشغيل Galvotec.POS لتطبيق القاعدة المستعادة", 0, null);
        });

    /// <summary>
    /// Builds a session's display DTO inside the store. The expected figures are shown once
    /// the session is closed, or while it is open when <paramref name="full"/> is set.
    /// </summary>
    private CashSessionDto ShapeSession(DemoCashSession s, bool full)
    {
        // Cash sales are summed from non-voided cash payments on every order, made at or after the
        // opening time. For a closed session they must also fall at or before `ClosedAt`; an open
        // session has no upper bound.
        var sales = _orders.Values
            .SelectMany(o => o.Payments)
            .Where(p => !p.IsVoided && p.Type == PaymentType.Cash
                        && p.CreatedAt >= s.OpenedAt
                        && (s.ClosedAt is null || p.CreatedAt <= s.ClosedAt))
            .Sum(p => p.Amount);
        decimal cashIn = s.Movements.Where(m => m.Type == CashMovementType.In).Sum(m => m.Amount);
        decimal cashOut = s.Movements.Where(m => m.Type == CashMovementType.Out).Sum(m => m.Amount);
        // Expected drawer = opening float + cash sales + cash in - cash out, e.g. 100 + 250 + 20 -
        // 15 = 355.
        var expected = Money.Round(s.OpeningCash + sales + cashIn - cashOut);
        // Sales and expected cash are hidden for an open session unless `full` is set. Counted
        // cash and difference pass through whenever a count exists.
        var showExpected = full || s.Status == CashSessionStatus.Closed;
        return new CashSessionDto(
            s.Id, s.RegisterName, s.BusinessDate, s.Status, s.OpeningCash, s.OpenedBy, s.OpenedAt,
            s.ClosedAt, s.ClosedBy,
            CashSales: showExpected ? sales : null,
            ExpectedCash: showExpected ? expected : null,
            CountedCash: s.CountedTotal,
            Difference: s.CountedTotal is { } counted ? Money.Round(counted - expected) : null,
            Movements: [.. s.Movements],
            CountLines: [.. s.Counts],
            CloseSummary: null);
    }

    /// <summary>True when the signed-in demo user holds the close-any capability.</summary>
    private bool SupervisorCaps() => Users[SignedIn().UserId].Permissions.Contains(Permission.CloseShift);

    public Task<CashSessionDto?> GetCurrentCashSessionAsync(CancellationToken ct = default) =>
        Unit(() => _activeCashSession is { Status: CashSessionStatus.Open } ? ShapeSession(_activeCashSession, SupervisorCaps()) : null);

    public Task<CashSessionDto> OpenCashSessionAsync(OpenCashSessionRequest r, string? approvalPin, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.OpenShift, approvalPin);
            CashSessionStore();
            // Only one session may exist at a time; any non-null _activeCashSession, open or not, blocks a
            // new one.
            if (_activeCashSession is not null)
                throw Fail("A cash session is already open on this device.", "توجد دورة صندوق مفتوحة على هذا الجهاز", HttpStatusCode.Conflict);
            _activeCashSession = new DemoCashSession
            {
                Id = Guid.NewGuid(),
                RegisterName = string.IsNullOrWhiteSpace(r.RegisterName) ? Settings.DefaultRegisterName : r.RegisterName,
                BusinessDate = _businessDate,
                OpeningCash = r.OpeningCash,
                OpenedBy = SignedIn().UserName,
                OpenedAt = DateTimeOffset.Now,
            };
            return ShapeSession(_activeCashSession, SupervisorCaps());
        });

    public Task<CashSessionDto> AddCashMovementAsync(Guid sessionId, CashMovementRequest r, string? approvalPin, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.OpenShift, approvalPin);
            // The id must match the single active session; a stale or closed session id is
            // rejected with 422 rather than 404.
            if (_activeCashSession is null || _activeCashSession.Id != sessionId)
                throw Fail("Cash session not found.", "دورة الصندوق غير موجودة", HttpStatusCode.UnprocessableEntity);
            _activeCashSession.Movements.Add(new CashMovementDto(
                Guid.NewGuid(), r.Type, r.Amount, r.Reason, SignedIn().UserName, DateTimeOffset.Now));
            return ShapeSession(_activeCashSession, SupervisorCaps());
        });

    public Task<CashSessionDto> CloseCashSessionAsync(Guid sessionId, CloseCashSessionRequest r, string? approvalPin, CancellationToken ct = default) =>
        Unit(() =>
        {
            RequirePermission(Permission.CloseShift, approvalPin, true);
            if (_activeCashSession is null || _activeCashSession.Id != sessionId)
                throw Fail("Cash session not found.", "دورة الصندوق غير موجودة", HttpStatusCode.UnprocessableEntity);
            // Denomination lines take priority over a typed total; 3 × 100 + 2 × 50 gives 400.
            // With neither supplied the count is 0.
            var counted = r.Counts is { Count: > 0 } ? r.Counts.Sum(c => c.Denomination * c.Count) : r.CountedTotal ?? 0m;
            _activeCashSession.CountedTotal = Money.Round(counted);
            if (r.LeftInDrawer is { } left)
            {
                // The amount left in the drawer is checked against the rounded count; with 400
                // counted, leaving 450 is rejected.
                if (left > _activeCashSession.CountedTotal)
                    throw Fail("Left-in-drawer cannot exceed the count.", "المتبقي لا يتجاوز العدّ", HttpStatusCode.UnprocessableEntity);
                LeftInDrawerBySession[_activeCashSession.Id] = left;
            }
            // With no denomination lines the stored count lines become an empty list, so the
            // shaped session never holds null lines.
            _activeCashSession.Counts = r.Counts ?? [];
            _activeCashSession.Status = CashSessionStatus.Closed;
            _activeCashSession.ClosedAt = DateTimeOffset.Now;
            _activeCashSession.ClosedBy = SignedIn().UserName;
            // Shaped before _activeCashSession is cleared and while ClosedAt is set, so sales stop at the
            // close time and expected figures are always included.
            var result = ShapeSession(_activeCashSession, full: true);
            ClosedSessions.Add(_activeCashSession);
            _activeCashSession = null;
            return result;
        });
}
