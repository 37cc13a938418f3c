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
using ell = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private elf StartFiscalJob(ell order, FiscalJobKind kind, PaymentDto? payment, string? idemKey)
    {
        var job = new elf
        {
            a = order.A,
            yxi = order.yzh,
            yxj = order.yzm,
            yxk = kind,
            yxq = payment?.Id,
            yxr = payment?.Type ?? PaymentType.Cash,
            yxn = order.yzw.Count(p => p.Type != PaymentType.Cash),
            c = idemKey,
            Duration = AsyncFiscalJobDuration,
        };
        // A new job replaces any earlier job stored for the same order.
        yqr[order.A] = job;
        FiscalJobsStarted++;
        order.yzk = OrderStatus.Open;
        A(order, baa.gaz.atl());
        job.yxm = baa.gaz.aub();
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
                lock (yki) CompleteFiscalJob(job);
            });
        }
        return job;
    }

    public void CompleteFiscalJobs()
    {
        lock (yki)
        {
            // The queued jobs are materialized first, so the set being completed is fixed before
            // any status changes.
            foreach (var job in yqr.Values.Where(j => j.yxl == FiscalJobStatus.Queued).ToList()) CompleteFiscalJob(job);
        }
    }

    private bool ExpireFiscalJob(Guid orderId)
    {
        // Returns false when there is no job or it has already left Queued. Only a queued job is
        // forced to the expiry outcome.
        if (!yqr.TryGetValue(orderId, out var job) || job.yxl != FiscalJobStatus.Queued) return false;
        CompleteFiscalJob(job, (baa.gaz.ZI(), baa.gaz.auC()));
        return true;
    }

    private void CompleteFiscalJob(elf job, (string? error, string? message)? forced = default)
    {
        // Only a Queued job whose order still exists is completed, which makes every completion
        // path run at most once per job.
        if (job.yxl != FiscalJobStatus.Queued || !yrm.TryGetValue(job.a, out var order)) return;
        // A forced outcome, as used by expiry, takes precedence over the outcome simulated from
        // the payment type.
        var result = forced ?? A(job.yxr);
        var error = result.error;
        var message = result.message;
        // Simulated failure only replaces a successful outcome and never overrides a real error.
        if (SimulateFiscalFailure && error is null) { error = baa.gaz.Qq(); message = baa.gaz.aqz(); }
        var payment = job.yxq is { } pid ? order.yzw.FirstOrDefault(p => p.Id == pid) : null;
        if (error is null)
        {
            A(order, order.yzv.Where(l => l.yyx == LineStatus.SentToKitchen), KitchenTicketKind.New);
            a(order, (string?)null);
            job.yxl = FiscalJobStatus.Completed;
            job.C = order.D;
            A(order, baa.gaz.auc());
        }
        else if (error == baa.gaz.ZI())
        {
            if (payment is not null)
            {
                var voided = payment with { IsVoided = true, VoidReason = baa.gaz.atL() };
                order.yzw[order.yzw.IndexOf(payment)] = voided;
                payment = voided;
            }
            // The order falls back to Açık only when every payment on it is voided. Otherwise it
            // still waits for payment.
            order.yzk = order.yzw.Any(p => !p.IsVoided) ? OrderStatus.Open : OrderStatus.Open;
            job.yxl = FiscalJobStatus.Failed;
            A(order, baa.gaz.atl());
        }
        else if (error == baa.gaz.ZJ())
        {
            order.yzy = true; order.E = message; order.yzz = DateTimeOffset.Now;
            job.yxl = FiscalJobStatus.Unresolved;
            ykk?.A(new FiscalRecoveryEvent(order.A, order.yzh, order.yzm, message ?? baa.gaz.YC(), payment?.CardAuthCode, payment?.CardMaskedPan, DateTimeOffset.Now));
            A(order, baa.gaz.atK());
        }
        else
        {
            job.yxl = error == baa.gaz.Zi() ? FiscalJobStatus.Unresolved
                : error == baa.gaz.Zj() ? FiscalJobStatus.Rejected
                : FiscalJobStatus.Failed;
            A(order, baa.gaz.atl());
        }
        job.B = error;
        job.b = message;
        job.yxm = baa.gaz.auD();
        job.yxp = DateTimeOffset.Now;
        // The response is cached under the idempotency key only when both a key and the job's
        // payment exist, so a retry with that key can be answered from the cache.
        if (job.c is { } key && payment is not null)
            ymd[key] = new PaymentResponse(c(order), payment, error, message, job.A(), 0m, 0m);
        RaiseFiscalProgress(job);
    }

    private void RaiseFiscalProgress(elf job)
    {
        // When suppressed, no progress event is raised, even though the job state still changes.
        if (SuppressFiscalProgress) return;
        var d = job.A();
        ykk?.A(new FiscalProgressEvent(d.JobId, d.OrderId, d.OrderNo, job.yxj, d.Kind, d.Status, d.Phase,
            d.CardPaymentCount, d.ElapsedSeconds, d.ExpectedMaxSeconds, d.ErrorCode, d.ErrorMessage, d.ReceiptNo, DemoDeviceId, DateTimeOffset.Now));
    }

    public Task<OrderFiscalStatusDto> GetOrderFiscalStatusAsync(Guid orderId, CancellationToken ct = default) =>
        A(() =>
        {
            i();
            FiscalStatusQueries++;
            var order = a(orderId);
            // A query made before any job exists for the order reports not-queued and a null job.
            var job = yqr.TryGetValue(orderId, out var value) ? value : null;
            return new OrderFiscalStatusDto(order.A, order.yzh, order.yzk, b(order).Balance, order.yzy, order.E, order.D, job != null && job.yxl == FiscalJobStatus.Queued, job?.A());
        });

    public DateTimeOffset? DeliveryStuckSince { get => yqs; set => yqs = value; }

    public int StatementTake { get => yqt; set => yqt = value; }

    public Task<BackupSettingsDto> ChangeBackupPassphraseAsync(ChangeBackupPassphraseRequest r, string? approvalPin, CancellationToken ct = default) => A(() => {
        A(Permission.ManageSettings, approvalPin, true);
        // Checks run in this order: permission, minimum length of 12, confirmation match, then
        // current passphrase.
        if (r.NewPassphrase.Length < 12)
            throw A(baa.gaz.Qj(), baa.gaz.BLw() + 12 + baa.gaz.BLu(), HttpStatusCode.BadRequest);
        if (r.NewPassphrase != r.ConfirmPassphrase)
            throw A(baa.gaz.Qj(), baa.gaz.BLX(), HttpStatusCode.BadRequest);
        // The current passphrase is verified only when one is stored. The first set succeeds
        // without it.
        if (yhr.HasPassphrase && yqu != null && r.CurrentPassphrase != yqu)
            throw A(baa.gaz.BLx(), baa.gaz.BLY(), HttpStatusCode.UnprocessableEntity);
        yqu = r.NewPassphrase;
        PassphraseChanges++;
        return yhr = yhr with { HasPassphrase = true };
    });
    public int PassphraseChanges { get => yqv; private set => yqv = value; }
    public void SetDemoBackupPassphrase(string passphrase) { lock (yki) { yqu = passphrase; yhr = yhr with { HasPassphrase = true }; } }

    private void SeedCouriers()
    {
        for (var i = 0; i < ylw.Count; i++)
        {
            // Couriers that already have an Id are skipped, so repeated seeding keeps existing Ids
            // and phones.
            if (ylw[i].Id != null) continue;
            var id = Guid.NewGuid();
            string? ph = i switch { 0 => baa.gaz.aud(), 1 => baa.gaz.auE(), _ => null };
            yqw[id] = ph;
            ylw[i] = ylw[i] with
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
        c.Id!.Value, c.Name, yqw.GetValueOrDefault(c.Id.Value), c.VehicleType, c.IsActive,
        DateTimeOffset.Now.AddDays(-30), c.UpdatedAt,
        ymy.Values.Count(d => d.A.CourierName == c.Name && d.A.Status is not (DeliveryOrderStatus.Delivered or DeliveryOrderStatus.UnDelivered or DeliveryOrderStatus.Cancelled)));

    private DeliveryCourierDto GetCourierOrThrow(Guid id)
    { var k = id; SeedCouriers(); return ylw.FirstOrDefault(c => c.Id == k) ?? throw A(baa.gaz.aIm(), baa.gaz.auF(), HttpStatusCode.NotFound); }

    public Task<DeliveryCourierDetailDto> GetCourierAsync(Guid id, CancellationToken ct = default) => A(() => { A(Permission.ManageSettings, null, false); return ToDetail(GetCourierOrThrow(id)); });

    public Task<DeliveryCourierDetailDto> CreateCourierAsync(CourierRequest r, CancellationToken ct = default) =>
        A(() => { A(Permission.ManageSettings, null, false); Q(); SeedCouriers();
            // Names are trimmed and compared case-insensitively under the current culture, so "Ali
            // " and "ali" collide.
            if (ylw.Any(c => string.Equals(c.Name, r.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))) throw A(baa.gaz.Qj(), baa.gaz.BLy(), HttpStatusCode.BadRequest);
            var id = Guid.NewGuid(); var ph = NormalizePhone(r.Phone); yqw[id] = ph;
            var c = new DeliveryCourierDto(r.Name.Trim(), r.IsActive, id, Mask(ph), r.VehicleType, DateTimeOffset.Now);
            ylw.Add(c); return ToDetail(c); });

    public Task<DeliveryCourierDetailDto> UpdateCourierAsync(Guid id, CourierRequest r, CancellationToken ct = default) =>
        A(() => { A(Permission.ManageSettings, null, false); Q(); var cur = GetCourierOrThrow(id);
            // The courier being updated is excluded, so keeping its own name is allowed.
            if (ylw.Any(x => x.Id != id && string.Equals(x.Name, r.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))) throw A(baa.gaz.Qj(), baa.gaz.BLy(), HttpStatusCode.BadRequest);
            // A null phone keeps the stored number. Any other value is normalized, and a value
            // with no digits clears it.
            if (r.Phone != null) yqw[id] = NormalizePhone(r.Phone);
            var c = cur with { Name = r.Name.Trim(), IsActive = r.IsActive, VehicleType = r.VehicleType, PhoneMasked = Mask(yqw.GetValueOrDefault(id)), UpdatedAt = DateTimeOffset.Now };
            ylw[ylw.IndexOf(cur)] = c; return ToDetail(c); });

    public Task DeactivateCourierAsync(Guid id, CancellationToken ct = default) =>
        A(() => { A(Permission.ManageSettings, null, false); Q(); var cur = GetCourierOrThrow(id);
            // Deactivation only flips IsActive. The courier stays in the list and can still be
            // fetched.
            ylw[ylw.IndexOf(cur)] = cur with { IsActive = false, UpdatedAt = DateTimeOffset.Now }; });

    public Guid? LastAssignedCourierId { get => yqx; private set => yqx = value; }

    public ImportResultDto? LastImport { get => yqy; private set => yqy = value; }

    public Task<byte[]> GetImportTemplateAsync(ImportKind kind, CancellationToken ct = default) => A(() =>
    {
        AuthorizeImport(kind);
        var csv = string.Join(';', ImportKinds.Columns(kind)) + baa.gaz.BLZ();
        // A UTF-8 byte order mark is prepended ahead of the header row.
        return System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(csv)).ToArray();
    });

    public Task<ImportPreviewDto> PreviewImportAsync(ImportKind kind, ImportFileRequest r, CancellationToken ct = default) => A(() => { AuthorizeImport(kind); return A(kind, r).Item1; });

    public Task<ImportResultDto> ApplyImportAsync(ImportKind kind, ImportFileRequest r, CancellationToken ct = default) => A(() =>
    {
        // Parsing yields both the preview and the pending changes. Nothing is applied until the
        // checks below pass.
        AuthorizeImport(kind); Q(); var (prev, apply) = A(kind, r);
        // When a hash is supplied, the applied file must match the previewed one (compared
        // case-insensitively). Otherwise the request is rejected before any change.
        if (r.ExpectedSha256 is { } exp && !string.Equals(exp, prev.Sha256, StringComparison.OrdinalIgnoreCase)) throw A(baa.gaz.BLz(), baa.gaz.BlA(), HttpStatusCode.UnprocessableEntity);
        // Rows with errors block the whole import unless SkipErrors is set.
        if (prev.ErrorCount > 0 && !r.SkipErrors) throw A(baa.gaz.BLz(), baa.gaz.Bla() + prev.ErrorCount + baa.gaz.BlB(), HttpStatusCode.UnprocessableEntity);
        foreach (var a in apply) a();
        // After an inventory import, j() runs once, after all rows have been applied.
        if (kind is ImportKind.StockItems) j();
        return LastImport = new ImportResultDto(kind, prev.AddCount, prev.UpdateCount, prev.UnchangedCount, prev.ErrorCount, prev.Sha256, DateTimeOffset.Now, prev);
    });

    private void AuthorizeImport(ImportKind kind)
    {
        // Stock-item imports need only the stock permission. Product and recipe imports also need the
        // base (Tables) licence, which is checked before the permission.
        if (kind is ImportKind.StockItems)
        {
            A(Permission.StockManage, null, false);
        }
        else
        {
            B(LicensedModule.Tables);
            A(Permission.ManageMenu, null, false);
        }
    }

    private void SeedProductFromImport(string category, string name, decimal price)
    {
        var cat = yrf.Values.FirstOrDefault(c => string.Equals(c.Name, category, StringComparison.CurrentCultureIgnoreCase));
        if (cat == null)
        {
            // A missing category is created with sort order Count + 1, placing it last.
            cat = new CategoryDto(Guid.NewGuid(), category, yrf.Count + 1, null, baa.gaz.aFS(), true, null);
            yrf[cat.Id] = cat;
        }
        // Picks the tax rate closest to 10%. First throws if no tax rates exist.
        var tax = yre.Values.OrderBy(t => Math.Abs(t.RatePercent - 10m)).First();
        var p = new ProductDto(Guid.NewGuid(), cat.Id, name, null, price, tax.Id, tax.RatePercent, null, null, null, false, yrg.Count + 1, true,
            Array.Empty<PortionDto>(), Array.Empty<Guid>(), null, null, null, null, null, ProductSaleUnit.Piece, null, null, null);
        yrg[p.Id] = p;
    }
}
