using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private DemoFiscalJob StartFiscalJob(DemoOrder order, FiscalJobKind kind, PaymentDto? payment, string? idemKey)
    {
        var job = new DemoFiscalJob
        {
            OrderKey = order.Id,
            OrderNo = order.Number,
            TableName = order.TableName,
            Kind = kind,
            PaymentId = payment?.Id,
            PaymentType = payment?.Type ?? PaymentType.Cash,
            CardPaymentCount = order.Payments.Count(p => p.Type != PaymentType.Cash),
            IdempotencyKey = idemKey,
            Duration = AsyncFiscalJobDuration,
        };
        // A new job replaces any earlier job stored for the same order.
        _fiscalJobs[order.Id] = job;
        FiscalJobsStarted++;
        order.Status = OrderStatus.Open;
        RaiseOrderChanged(order, baa.gaz.atl());
        job.Phase = baa.gaz.aub();
        RaiseFiscalProgress(job);
        if (!HoldFiscalJobs)
        {
            var delay = AsyncFiscalJobDuration;
            _ = Task.Run(async () =>
            {
                // A zero or negative duration completes the job on the next pool turn without
                // waiting.
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
                // The continuation runs on the thread pool, so it takes the same lock as the other
                // callers. If the job was already completed or expired meanwhile,
                // CompleteFiscalJob returns without changes.
                lock (_lock) CompleteFiscalJob(job);
            });
        }
        return job;
    }

    public void CompleteFiscalJobs()
    {
        lock (_lock)
        {
            // The queued jobs are materialized first, so the set being completed is fixed before
            // any status changes.
            foreach (var job in _fiscalJobs.Values.Where(j => j.Status == FiscalJobStatus.Queued).ToList()) CompleteFiscalJob(job);
        }
    }

    private bool ExpireFiscalJob(Guid orderId)
    {
        // Returns false when there is no job or it has already left Queued. Only a queued job is
        // forced to the expiry outcome.
        if (!_fiscalJobs.TryGetValue(orderId, out var job) || job.Status != FiscalJobStatus.Queued) return false;
        CompleteFiscalJob(job, (baa.gaz.ZI(), baa.gaz.auC()));
        return true;
    }

    private void CompleteFiscalJob(DemoFiscalJob job, (string? error, string? message)? forced = default)
    {
        // Only a Queued job whose order still exists is completed, which makes every completion
        // path run at most once per job.
        if (job.Status != FiscalJobStatus.Queued || !_orders.TryGetValue(job.OrderKey, out var order)) return;
        // A forced outcome, as used by expiry, takes precedence over the outcome simulated from
        // the payment type.
        var result = forced ?? SimulateFiscalScenario(job.PaymentType);
        var error = result.error;
        var message = result.message;
        // Simulated failure only replaces a successful outcome and never overrides a real error.
        if (SimulateFiscalFailure && error is null) { error = baa.gaz.Qq(); message = baa.gaz.aqz(); }
        var payment = job.PaymentId is { } pid ? order.Payments.FirstOrDefault(p => p.Id == pid) : null;
        if (error is null)
        {
            EmitTicket(order, order.Lines.Where(l => l.Status == LineStatus.SentToKitchen), KitchenTicketKind.New);
            CloseOrder(order, (string?)null);
            job.Status = FiscalJobStatus.Completed;
            job.ReceiptNo = order.FiscalNumber;
            RaiseOrderChanged(order, baa.gaz.auc());
        }
        else if (error == baa.gaz.ZI())
        {
            if (payment is not null)
            {
                var voided = payment with { IsVoided = true, VoidReason = baa.gaz.atL() };
                order.Payments[order.Payments.IndexOf(payment)] = voided;
                payment = voided;
            }
            // The order falls back to Açık only when every payment on it is voided. Otherwise it
            // still waits for payment.
            order.Status = order.Payments.Any(p => !p.IsVoided) ? OrderStatus.Open : OrderStatus.Open;
            job.Status = FiscalJobStatus.Failed;
            RaiseOrderChanged(order, baa.gaz.atl());
        }
        else if (error == baa.gaz.ZJ())
        {
            order.FiscalRecoveryRequired = true; order.FiscalError = message; order.FiscalPendingSince = DateTimeOffset.Now;
            job.Status = FiscalJobStatus.Unresolved;
            _realtime?.Publish(new FiscalRecoveryEvent(order.Id, order.Number, order.TableName, message ?? baa.gaz.YC(), payment?.CardAuthCode, payment?.CardMaskedPan, DateTimeOffset.Now));
            RaiseOrderChanged(order, baa.gaz.atK());
        }
        else
        {
            job.Status = error == baa.gaz.Zi() ? FiscalJobStatus.Unresolved
                : error == baa.gaz.Zj() ? FiscalJobStatus.Rejected
                : FiscalJobStatus.Failed;
            RaiseOrderChanged(order, baa.gaz.atl());
        }
        job.ErrorCode = error;
        job.ErrorMessage = message;
        job.Phase = baa.gaz.auD();
        job.CompletedAt = DateTimeOffset.Now;
        // The response is cached under the idempotency key only when both a key and the job's
        // payment exist, so a retry with that key can be answered from the cache.
        if (job.IdempotencyKey is { } key && payment is not null)
            _idempotentResponses[key] = new PaymentResponse(ToDto(order), payment, error, message, job.ToDto(), 0m, 0m);
        RaiseFiscalProgress(job);
    }

    private void RaiseFiscalProgress(DemoFiscalJob job)
    {
        // When suppressed, no progress event is raised, even though the job state still changes.
        if (SuppressFiscalProgress) return;
        var d = job.ToDto();
        _realtime?.Publish(new FiscalProgressEvent(d.JobId, d.OrderId, d.OrderNo, job.TableName, d.Kind, d.Status, d.Phase,
            d.CardPaymentCount, d.ElapsedSeconds, d.ExpectedMaxSeconds, d.ErrorCode, d.ErrorMessage, d.ReceiptNo, DemoDeviceId, DateTimeOffset.Now));
    }

    public Task<OrderFiscalStatusDto> GetOrderFiscalStatusAsync(Guid orderId, CancellationToken ct = default) =>
        Run(() =>
        {
            CurrentUser();
            FiscalStatusQueries++;
            var order = GetOrder(orderId);
            // A query made before any job exists for the order reports not-queued and a null job.
            var job = _fiscalJobs.TryGetValue(orderId, out var value) ? value : null;
            return new OrderFiscalStatusDto(order.Id, order.Number, order.Status, Calc(order).Balance, order.FiscalRecoveryRequired, order.FiscalError, order.FiscalNumber, job != null && job.Status == FiscalJobStatus.Queued, job?.ToDto());
        });

    public DateTimeOffset? DeliveryStuckSince { get => _deliveryStuckSince; set => _deliveryStuckSince = value; }

    public int StatementTake { get => _statementTake; set => _statementTake = value; }

    public Task<BackupSettingsDto> ChangeBackupPassphraseAsync(ChangeBackupPassphraseRequest r, string? approvalPin, CancellationToken ct = default) => Run(() => {
        GetUser(Permission.ManageSettings, approvalPin, true);
        // Checks run in this order: permission, minimum length of 12, confirmation match, then
        // current passphrase.
        if (r.NewPassphrase.Length < 12)
            throw Err(baa.gaz.Qj(), baa.gaz.BLw() + 12 + baa.gaz.BLu(), HttpStatusCode.BadRequest);
        if (r.NewPassphrase != r.ConfirmPassphrase)
            throw Err(baa.gaz.Qj(), baa.gaz.BLX(), HttpStatusCode.BadRequest);
        // The current passphrase is verified only when one is stored. The first set succeeds
        // without it.
        if (_backupSettings.HasPassphrase && _backupPassphrase != null && r.CurrentPassphrase != _backupPassphrase)
            throw Err(baa.gaz.BLx(), baa.gaz.BLY(), HttpStatusCode.UnprocessableEntity);
        _backupPassphrase = r.NewPassphrase;
        PassphraseChanges++;
        return _backupSettings = _backupSettings with { HasPassphrase = true };
    });
    public int PassphraseChanges { get => _passphraseChanges; private set => _passphraseChanges = value; }
    public void SetDemoBackupPassphrase(string passphrase) { lock (_lock) { _backupPassphrase = passphrase; _backupSettings = _backupSettings with { HasPassphrase = true }; } }

    private void SeedCouriers()
    {
        for (var i = 0; i < _couriers.Count; i++)
        {
            // Couriers that already have an Id are skipped, so repeated seeding keeps existing Ids
            // and phones.
            if (_couriers[i].Id != null) continue;
            var id = Guid.NewGuid();
            string? ph = i switch { 0 => baa.gaz.aud(), 1 => baa.gaz.auE(), _ => null };
            _courierPhones[id] = ph;
            _couriers[i] = _couriers[i] with
            {
                Id = id, PhoneMasked = Mask(ph),
                VehicleType = i == 1 ? CourierVehicleType.Motorcycle : CourierVehicleType.OnFoot,
                UpdatedAt = DateTimeOffset.Now.AddDays(-5)
            };
        }
    }

    private static string? Mask(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return null;
        const int visibleHead = 5, visibleTail = 2;
        // Shows the first five and last two characters and stars out the middle: "05321234567" (11
        // chars) gives "05321" + "****" + "67". Values of four characters or fewer come back as
        // all stars.
        if (phone.Length > 4)
            return phone[..Math.Min(visibleHead, phone.Length - visibleTail)] + new string('*', Math.Max(0, phone.Length - (visibleHead + visibleTail))) + phone[^visibleTail..];
        return new string('*', phone.Length);
    }

    private static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(c => char.IsAsciiDigit(c)).ToArray());
        // Only ASCII digits are kept. An 11-digit number starting with '0' or a 10-digit number
        // starting with '5' gets a prefix, and input with no digits normalizes to null.
        if (digits.Length == 11 && digits[0] == '0') digits = baa.gaz.aue() + digits;
        else if (digits.Length == 10 && digits[0] == '5') digits = baa.gaz.aij() + digits;
        return digits.Length == 0 ? null : digits;
    }

    /// <summary>
    /// Open deliveries are matched by courier name, not Id. Delivered, returned and cancelled ones
    /// are not counted.
    /// </summary>
    private DeliveryCourierDetailDto ToDetail(DeliveryCourierDto c) => new(
        c.Id!.Value, c.Name, _courierPhones.GetValueOrDefault(c.Id.Value), c.VehicleType, c.IsActive,
        DateTimeOffset.Now.AddDays(-30), c.UpdatedAt,
        _deliveries.Values.Count(d => d.Dto.CourierName == c.Name && d.Dto.Status is not (DeliveryOrderStatus.Delivered or DeliveryOrderStatus.UnDelivered or DeliveryOrderStatus.Cancelled)));

    private DeliveryCourierDto GetCourierOrThrow(Guid id)
    { var k = id; SeedCouriers(); return _couriers.FirstOrDefault(c => c.Id == k) ?? throw Err(baa.gaz.aIm(), baa.gaz.auF(), HttpStatusCode.NotFound); }

    public Task<DeliveryCourierDetailDto> GetCourierAsync(Guid id, CancellationToken ct = default) => Run(() => { GetUser(Permission.ManageSettings, null, false); return ToDetail(GetCourierOrThrow(id)); });

    public Task<DeliveryCourierDetailDto> CreateCourierAsync(CourierRequest r, CancellationToken ct = default) =>
        Run(() => { GetUser(Permission.ManageSettings, null, false); Q(); SeedCouriers();
            // Names are trimmed and compared case-insensitively under the current culture, so "Ali
            // " and "ali" collide.
            if (_couriers.Any(c => string.Equals(c.Name, r.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))) throw Err(baa.gaz.Qj(), baa.gaz.BLy(), HttpStatusCode.BadRequest);
            var id = Guid.NewGuid(); var ph = NormalizePhone(r.Phone); _courierPhones[id] = ph;
            var c = new DeliveryCourierDto(r.Name.Trim(), r.IsActive, id, Mask(ph), r.VehicleType, DateTimeOffset.Now);
            _couriers.Add(c); return ToDetail(c); });

    public Task<DeliveryCourierDetailDto> UpdateCourierAsync(Guid id, CourierRequest r, CancellationToken ct = default) =>
        Run(() => { GetUser(Permission.ManageSettings, null, false); Q(); var cur = GetCourierOrThrow(id);
            // The courier being updated is excluded, so keeping its own name is allowed.
            if (_couriers.Any(x => x.Id != id && string.Equals(x.Name, r.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))) throw Err(baa.gaz.Qj(), baa.gaz.BLy(), HttpStatusCode.BadRequest);
            // A null phone keeps the stored number. Any other value is normalized, and a value
            // with no digits clears it.
            if (r.Phone != null) _courierPhones[id] = NormalizePhone(r.Phone);
            var c = cur with { Name = r.Name.Trim(), IsActive = r.IsActive, VehicleType = r.VehicleType, PhoneMasked = Mask(_courierPhones.GetValueOrDefault(id)), UpdatedAt = DateTimeOffset.Now };
            _couriers[_couriers.IndexOf(cur)] = c; return ToDetail(c); });

    public Task DeactivateCourierAsync(Guid id, CancellationToken ct = default) =>
        Run(() => { GetUser(Permission.ManageSettings, null, false); Q(); var cur = GetCourierOrThrow(id);
            // Deactivation only flips IsActive. The courier stays in the list and can still be
            // fetched.
            _couriers[_couriers.IndexOf(cur)] = cur with { IsActive = false, UpdatedAt = DateTimeOffset.Now }; });

    public Guid? LastAssignedCourierId { get => _lastAssignedCourierId; private set => _lastAssignedCourierId = value; }

    public ImportResultDto? LastImport { get => _lastImport; private set => _lastImport = value; }

    public Task<byte[]> GetImportTemplateAsync(ImportKind kind, CancellationToken ct = default) => Run(() =>
    {
        AuthorizeImport(kind);
        var csv = string.Join(';', ImportKinds.Columns(kind)) + baa.gaz.BLZ();
        // A UTF-8 byte order mark is prepended ahead of the header row.
        return System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(csv)).ToArray();
    });

    public Task<ImportPreviewDto> PreviewImportAsync(ImportKind kind, ImportFileRequest r, CancellationToken ct = default) => Run(() => { AuthorizeImport(kind); return Analizuj(kind, r).Item1; });

    public Task<ImportResultDto> ApplyImportAsync(ImportKind kind, ImportFileRequest r, CancellationToken ct = default) => Run(() =>
    {
        // Parsing yields both the preview and the pending changes. Nothing is applied until the
        // checks below pass.
        AuthorizeImport(kind); Q(); var (prev, apply) = Analizuj(kind, r);
        // When a hash is supplied, the applied file must match the previewed one (compared
        // case-insensitively). Otherwise the request is rejected before any change.
        if (r.ExpectedSha256 is { } exp && !string.Equals(exp, prev.Sha256, StringComparison.OrdinalIgnoreCase)) throw Err(baa.gaz.BLz(), baa.gaz.BlA(), HttpStatusCode.UnprocessableEntity);
        // Rows with errors block the whole import unless SkipErrors is set.
        if (prev.ErrorCount > 0 && !r.SkipErrors) throw Err(baa.gaz.BLz(), baa.gaz.Bla() + prev.ErrorCount + baa.gaz.BlB(), HttpStatusCode.UnprocessableEntity);
        foreach (var a in apply) a();
        // After an inventory import, BumpMenuVersion runs once, after all rows have been applied.
        if (kind is ImportKind.StockItems) BumpMenuVersion();
        return LastImport = new ImportResultDto(kind, prev.AddCount, prev.UpdateCount, prev.UnchangedCount, prev.ErrorCount, prev.Sha256, DateTimeOffset.Now, prev);
    });

    private void AuthorizeImport(ImportKind kind)
    {
        // Stock-item imports need only the stock permission. Product and recipe imports also need the
        // base (Tables) licence, which is checked before the permission.
        if (kind is ImportKind.StockItems)
        {
            GetUser(Permission.StockManage, null, false);
        }
        else
        {
            B(LicensedModule.Tables);
            GetUser(Permission.ManageMenu, null, false);
        }
    }

    private void SeedProductFromImport(string category, string name, decimal price)
    {
        var cat = _categories.Values.FirstOrDefault(c => string.Equals(c.Name, category, StringComparison.CurrentCultureIgnoreCase));
        if (cat == null)
        {
            // A missing category is created with sort order Count + 1, placing it last.
            cat = new CategoryDto(Guid.NewGuid(), category, _categories.Count + 1, null, baa.gaz.aFS(), true, null);
            _categories[cat.Id] = cat;
        }
        // Picks the tax rate closest to 10%. First throws if no tax rates exist.
        var tax = _taxRates.Values.OrderBy(t => Math.Abs(t.RatePercent - 10m)).First();
        var p = new ProductDto(Guid.NewGuid(), cat.Id, name, null, price, tax.Id, tax.RatePercent, null, null, null, false, _products.Count + 1, true,
            Array.Empty<PortionDto>(), Array.Empty<Guid>(), null, null, null, null, null, ProductSaleUnit.Piece, null, null, null);
        _products[p.Id] = p;
    }
}
