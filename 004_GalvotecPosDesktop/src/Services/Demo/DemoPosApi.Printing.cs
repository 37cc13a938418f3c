/*
 * Serves the printing and licensing side of a network-free demo API from in-memory lists: print
 * jobs, newest-first previews, delivery ticket prints, printer settings and the current license
 * record. Each public call runs its body through Run. Admin-style calls first pass Authorize, and
 * the read and retry calls pass EnsureDemoLicenseOperational. Job-creating and reprint paths push
 * a text preview through AddDemoPreview, which keeps at most 50 entries. The public test hooks
 * SetLicense, SetFiscalDeviceUnpaid and SetLicensedModules replace demoLicense under demoGate.
 * Alerts and license changes go out through demoHub only when it is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Products;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Preview;
using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Templates;
using LicensedModule = Galvotec.Pos.Contracts.Licensing.LicensedModule;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Ağsız test modu (ticari canlı çalışının lisans/kurulum fallback'i) —
/// tüm uçlar bellek içi örnek verilerle yanıt verir.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>Gerçek ASCII kitchen önizleme üretimi — bellek içi öğelerle (ağ yok).</summary>
    private void SeedDemoPrintOutputs()
    {
        // One shared instant anchors the seeded job, so its two timestamps sit two minutes before
        // and twenty seconds after the same moment.
        var now = DateTimeOffset.Now;

        // Pre-incrementing demoPrintSequence gives every job a larger number than the last, and
        // GetPrintJobsAsync sorts on it. The job is seeded as Failed with 3 attempts, so
        // RetryPrintJobAsync has a failed job to recover.
        demoPrintJobs.Add(new PrintJobDto(
            Guid.NewGuid(), ++demoPrintSequence, LocalizationService.DemoPrintDefault, "Test yazdırma", PrintJobStatus.Failed, 3,
            now.AddMinutes(-2), now.AddSeconds(20), null, LocalizationService.PrinterAlertOfflineStd));

        // Builds a two-line kitchen ticket. The first line has quantity 2, a variant, modifiers
        // formatted from one Remove and one Extra entry, and a note. The second has quantity 3
        // with no variant, modifiers or note.
        var preview = KitchenTicketPreview.Build(LocalizationService.KitchenTableFour, LocalizationService.CashierDemo, new[]
        {
            new KitchenTicketPreview.Line(LocalizationService.MenuNameChickenDonerPlate, LocalizationService.MenuVariantDemoPlate, 2m,
                ModifierText.Format(new[]
                {
                    (LocalizationService.ModifierNamePlateHalfRice, ModifierKind.Remove, 1m),
                    (LocalizationService.ModifierNamePlateExtraBread, ModifierKind.Extra, 1m),
                }), LocalizationService.SpecialNote, 1),
            new KitchenTicketPreview.Line(LocalizationService.DrinkAyran, null, 3m, Array.Empty<string>(), null, null),
        }, 42);
        // Going through AddDemoPreview makes the seeded preview obey the same newest-first
        // ordering and size cap as later ones.
        AddDemoPreview(
            LocalizationService.StationKitchenBurger, LocalizationService.PreviewKindKitchenStation,
            preview);
    }

    /// <summary>
    /// Inserts at index 0 so the list stays newest-first, which lets GetPrintPreviewsAsync return
    /// the latest entries with a plain Take.
    /// </summary>
    private void AddDemoPreview(string printer, string kind, string content)
    {
        demoPrintPreviews.Insert(0, new PrintPreviewDto(
            Guid.NewGuid(), printer, kind, DateTimeOffset.Now, content));
        // Each call adds exactly one item, so removing one tail item is enough. When a 51st
        // preview arrives, the oldest is dropped and the count returns to 50.
        if (demoPrintPreviews.Count > 50)
        {
            demoPrintPreviews.RemoveAt(demoPrintPreviews.Count - 1);
        }
    }

    /// <summary>
    /// Returns the stored settings record directly, with no permission or license check, unlike the
    /// save path.
    /// </summary>
    public Task<PrintingSettingsDto> GetPrintingSettingsAsync(CancellationToken ct = default) =>
        Run(() => demoPrintSettings);

    public Task<PrintingSettingsDto> SavePrintingSettingsAsync(
        PrintingSettingsDto settings, CancellationToken ct = default) => Run(() =>
    {
        // Both checks run before any validation, so a caller without permission or with a blocked
        // license gets that failure even when the payload is also invalid.
        Authorize(Permission.ManageSettings);
        RequireDemoOperational();
        // Names are trimmed before comparison, so "Bar" and " bar " count as the same printer.
        var names = settings.Printers.Select((PrinterDefinitionDto p) => p.Name.Trim()).ToList();
        // Rejects blank names, and also duplicates detected by a shorter distinct count. For
        // example, ["Kitchen","KITCHEN"] gives 1 distinct against 2 names, so the call fails with
        // 422.
        if (names.Any(string.IsNullOrWhiteSpace)
            || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            throw AdminApiFailure(LocalizationService.ErrorPrinterNamesRequiredUnique, LocalizationService.ErrorReasonInvalidPrinterConfig, HttpStatusCode.UnprocessableEntity);
        }
        var known = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // Collects every routing target: each station mapping, the receipt, delivery and report
        // printers, and the channel printers when that dictionary is not null.
        var targets = settings.Routing.Stations.Values
            .Concat(new[] { settings.Routing.ReceiptPrinter, settings.Routing.DeliveryPrinter, settings.Routing.ReportPrinter })
            .Concat(settings.Routing.ChannelPrinters?.Values ?? Enumerable.Empty<string>());
        // Blank targets mean "not routed" and are skipped. Any other target must match a trimmed
        // printer name ignoring case. Targets are not trimmed, so " Kitchen" is rejected as
        // unknown.
        if (targets.Where(x => !string.IsNullOrWhiteSpace(x)).Any(t => !known.Contains(t)))
        {
            throw AdminApiFailure(LocalizationService.ErrorPrinterNamesRequiredUnique, LocalizationService.ErrorReasonUnknownRoutingTarget, HttpStatusCode.UnprocessableEntity);
        }
        // The with expression builds a new record with Source replaced, leaving the caller's
        // object unchanged. The stored copy is what gets returned.
        demoPrintSettings = settings with { Source = LocalizationService.DemoSource };
        return demoPrintSettings;
    });

    public Task<IReadOnlyList<DeliveryTicketPrintDto>> GetDeliveryTicketPrintsAsync(int take = 20, CancellationToken ct = default) =>
        Run(() =>
        {
            EnsureDemoLicenseOperational();
            // Sorts by LastPrintedAt descending before Take, so the newest prints come back. A
            // take of zero or less yields an empty list.
            return (IReadOnlyList<DeliveryTicketPrintDto>)demoDeliveryTicketPrints
                .OrderByDescending(p => p.LastPrintedAt).Take(take).ToList();
        });

    public Task<DeliveryTicketStatusDto> GetDeliveryTicketStatusAsync(Guid orderId, CancellationToken ct = default) =>
        Run(() =>
        {
            EnsureDemoLicenseOperational();
            // The current total comes from re-mapping the live order, so it reflects edits made
            // after the last print.
            var current = MapDemoTicket(FindDemoOrder(orderId)).TotalAmount;
            // An order with no recorded print reports not-printed, not-changed, no printed total,
            // plus the current total.
            if (!demoLastPrintedTotal.TryGetValue(orderId, out var printed))
            {
                return new DeliveryTicketStatusDto(false, false, null, current);
            }
            // The changed flag compares the stored and live totals. For example, printed 120 and
            // now 135 gives (true, true, 120, 135).
            return new DeliveryTicketStatusDto(true, printed != current, printed, current);
        });

    public Task<DeliveryTicketPrintDto> ReprintDeliveryTicketAsync(Guid orderId, CancellationToken ct = default) =>
        Run(() =>
        {
            EnsureDemoLicenseOperational();
            // Only orders found in demoDeliveryOrders record a printed total. An unknown id still
            // gets a print entry, but its status keeps reporting not printed.
            if (demoDeliveryOrders.TryGetValue(orderId, out var order))
            {
                demoLastPrintedTotal[orderId] = MapDemoTicket(order).TotalAmount;
            }
            var index = demoDeliveryTicketPrints.FindIndex(p => p.OrderId == orderId);
            // With no existing entry, a placeholder starts with code 0, the default channel and
            // count 0. The increment below makes its first print count 1.
            var entry = index >= 0 ? demoDeliveryTicketPrints[index]
                : new DeliveryTicketPrintDto(orderId, 0, LocalizationService.DefaultDeliveryChannel, null, DateTimeOffset.Now, DateTimeOffset.Now, 0);
            entry = entry with { LastPrintedAt = DateTimeOffset.Now, PrintCount = entry.PrintCount + 1 };
            if (index >= 0)
            {
                demoDeliveryTicketPrints[index] = entry;
            }
            else
            {
                demoDeliveryTicketPrints.Add(entry);
            }
            // The preview kind carries the ticket code, and the body is assembled from the channel
            // and code.
            AddDemoPreview(
                LocalizationService.PrinterTrialReceipt,
                LocalizationService.PreviewKindDeliveryTicket + entry.Code,
                $"{LocalizationService.DeliveryTicketPreviewHeader}{entry.Channel}{LocalizationService.DeliveryTicketPreviewCodeLabel}{entry.Code}{LocalizationService.DeliveryTicketPreviewFooter}");
            return entry;
        });

    public Task<IReadOnlyList<PrintJobDto>> GetPrintJobsAsync(
        PrintJobStatus? status = null, CancellationToken ct = default) => Run(() =>
    {
        EnsureDemoLicenseOperational();
        // A null status returns every job. Ordering by Sequence descending puts the most recently
        // created job first.
        return (IReadOnlyList<PrintJobDto>)demoPrintJobs
            .Where(j => status is null || j.Status == status)
            .OrderByDescending(j => j.Sequence).ToList();
    });

    public Task RetryPrintJobAsync(Guid jobId, CancellationToken ct = default) => Run(() =>
    {
        // Retry checks only the license, not ManageSettings, whereas cancel checks only the
        // permission.
        EnsureDemoLicenseOperational();
        var index = demoPrintJobs.FindIndex(j => j.Id == jobId);
        if (index < 0)
        {
            throw AdminApiFailure(LocalizationService.ErrorPrintJobNotFound, LocalizationService.ErrorReasonJobNotFound, HttpStatusCode.NotFound);
        }
        // In the demo a retry always succeeds: the job becomes Printed, its error is cleared and
        // its attempts grow by one. The seeded job goes from 3 to 4 attempts.
        demoPrintJobs[index] = demoPrintJobs[index] with
        {
            Status = PrintJobStatus.Printed,
            PrintedAt = DateTimeOffset.Now,
            Attempts = demoPrintJobs[index].Attempts + 1,
            LastError = null,
        };
        // The alert is emitted after the list update, so it carries the new attempt count. Nothing
        // is sent when demoHub is null.
        demoHub?.EmitPrinterAlert(new PrinterAlertEvent(
            demoPrintJobs[index].PrinterName,
            LocalizationService.PrinterAlertKindRecovered,
            demoPrintJobs[index].Description,
            demoPrintJobs[index].Attempts, null, 0, DateTimeOffset.Now));
    });

    public Task CancelPrintJobAsync(Guid jobId, CancellationToken ct = default) => Run(() =>
    {
        Authorize(Permission.ManageSettings);
        var index = demoPrintJobs.FindIndex(j => j.Id == jobId);
        if (index < 0)
        {
            throw AdminApiFailure(LocalizationService.ErrorPrintJobNotFound, LocalizationService.ErrorReasonJobNotFound, HttpStatusCode.NotFound);
        }
        // Cancelling only flips the status to Failed, keeps the attempts and timestamps, and emits
        // no alert.
        demoPrintJobs[index] = demoPrintJobs[index] with { Status = PrintJobStatus.Failed };
    });

    public Task<IReadOnlyList<PrintPreviewDto>> GetPrintPreviewsAsync(int take = 20, CancellationToken ct = default) =>
        Run(() =>
        {
            Authorize(Permission.ManageSettings);
            // The list is already newest-first, so Take returns the latest previews.
            return (IReadOnlyList<PrintPreviewDto>)demoPrintPreviews.Take(take).ToList();
        });

    public Task<BillPreviewDto> PreviewBillAsync(BillPreviewRequest r, CancellationToken ct = default) => Run(() =>
    {
        Authorize(Permission.ManageSettings);
        // Yazıcı profili demo geometrisiyle uyumlu: 80mm→48, 58mm→32.
        var width = r.CharsPerLine ?? (r.PaperWidth == PrinterPaperWidth.Mm58 ? 32 : 48);
        var lines = new List<string>();
        // The logo placeholder is added only when the receipt has a logo and the printer supports
        // images. It shows the logo size as width x height, for example 200x80.
        if (r.Receipt.HasLogo && r.SupportsImages)
        {
            lines.Add($"{LocalizationService.ReceiptImagePrefix}{r.Receipt.LogoWidth}x{r.Receipt.LogoHeight}{LocalizationService.ReceiptImageSuffix}");
        }
        // The sample body is fixed text. Only its separator rules scale with the width, so a
        // 32-character receipt gets 32 dashes and 32 equals signs.
        lines.AddRange(new[]
        {
            LocalizationService.ReceiptTitle,
            LocalizationService.DemoTableSummary,
            new string('-', width),
            LocalizationService.DemoPlateLine,
            new string('=', width),
            LocalizationService.DemoSubtotalLine,
            LocalizationService.DemoDiscountLine,
            new string('=', width),
        });
        if (r.Receipt.ShowPerPerson)
        {
            lines.Add(LocalizationService.ReceiptPerPersonPrefix);
        }
        var thanks = r.Receipt.ThankYouNote;
        // The optional trailing lines are skipped when null or empty, and they always appear in
        // this order: thank-you note, Wi-Fi, review link.
        if (thanks is { Length: > 0 })
        {
            lines.Add(thanks);
        }
        var wifi = r.Receipt.WifiName;
        if (wifi is { Length: > 0 })
        {
            lines.Add(LocalizationService.ReceiptWifiPrefix + wifi);
        }
        var googleReview = r.Receipt.GoogleReviewUrl;
        if (googleReview is { Length: > 0 })
        {
            lines.Add(LocalizationService.ReceiptReviewPrefix + googleReview + LocalizationService.ReceiptImageSuffix);
        }
        lines.Add(LocalizationService.ReceiptFooter);
        // Lines are joined with '\n', and the width is returned alongside so the caller can lay
        // out the text.
        return new BillPreviewDto(string.Join('\n', lines), width);
    });

    public Task<PrintJobDto> TestPrintAsync(TestPrintRequest r, CancellationToken ct = default) => Run(() =>
    {
        Authorize(Permission.ManageSettings);
        // The target must already exist in the saved settings, matched ignoring case. With no
        // printers configured, every test print is rejected.
        if (demoPrintSettings.Printers.All(p => !string.Equals(p.Name, r.PrinterName, StringComparison.OrdinalIgnoreCase)))
        {
            throw AdminApiFailure(LocalizationService.ErrorPrinterNamesRequiredUnique, LocalizationService.ErrorReasonUnknownTestPrintTarget, HttpStatusCode.UnprocessableEntity);
        }
        // Plain tests are treated as kitchen tests and render the full probe sheet. Other kinds
        // use fixed text plus 32 dashes whatever the paper width.
        var isKitchen = r.Kind == PrintTestKind.Plain;
        var description = isKitchen ? LocalizationService.DemoKitchenTestDescription : LocalizationService.DemoTestPrintDescription;
        // The job is recorded as already Printed with one attempt, and all three timestamps set to
        // the same moment.
        var job = new PrintJobDto(
            Guid.NewGuid(), ++demoPrintSequence, r.PrinterName, description, PrintJobStatus.Printed, 1,
            DateTimeOffset.Now, DateTimeOffset.Now, DateTimeOffset.Now, null);
        demoPrintJobs.Add(job);
        AddDemoPreview(r.PrinterName, description,
            isKitchen ? DemoProbePayload(r.PrinterName) : LocalizationService.DemoTestPrintPreview + new string('-', 32));
        return job;
    });

    /// <summary>
    /// Builds the trial sheet for the printer and renders it through EscPosRenderer with the
    /// Default80 profile. EscPosPreview then turns that output back into preview text using the
    /// same profile's width and code page.
    /// </summary>
    private static string DemoProbePayload(string printerName)
    {
        var profile = PrinterProfile.Default80;
        return EscPosPreview.Render(
            EscPosRenderer.Render(TurkishLetterTrialSheet.Build(printerName), profile),
            profile.Width, profile.CodePage, false);
    }

    /// <summary>Demo yazıcı taraması sonucu (testlerden düzenlenebilir).</summary>
    public List<DiscoveredPrinterDto> DemoScanResult => demoScanResult;

    /// <summary>Demo problama başarısız simülasyonu.</summary>
    public bool DemoProbeFails
    {
        // Tests set this flag to make ProbePrinterAsync report failure.
        get => demoProbeFails;
        set => demoProbeFails = value;
    }

    /// <summary>
    /// Wraps the current DemoScanResult list directly, with no authorization or license check, so
    /// edits made by tests show up in the next scan.
    /// </summary>
    public Task<PrinterScanResultDto> ScanPrintersAsync(CancellationToken ct = default) =>
        Run(() => new PrinterScanResultDto(DemoScanResult));

    public Task<PrinterProbeResultDto> ProbePrinterAsync(PrinterProbeRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Authorize(Permission.ManageSettings);
            // The simulated failure is returned as a result rather than thrown, and adds no
            // preview.
            if (DemoProbeFails)
            {
                return new PrinterProbeResultDto(false, false, LocalizationService.PrinterAlertPrinterUnreachable);
            }
            if (r.Kind == PrintTestKind.Plain)
            {
                AddDemoPreview(r.Label, LocalizationService.DemoKitchenTestDescription, DemoProbePayload(r.Label));
            }
            else
            {
                // The label is upper-cased with the culture named by CurrentCultureCode, so letter
                // casing follows that language's rules.
                AddDemoPreview(r.Label, LocalizationService.DemoTestPrinter,
                    r.Label.ToUpper(CultureInfo.GetCultureInfo(LocalizationService.CurrentCultureCode)) + LocalizationService.DemoTestPrintSuffix);
            }
            return new PrinterProbeResultDto(true, false, null);
        });

    /// <summary>
    /// Demo'da yazıcı uyarısı simülasyonu — gerçek zamanlı olayı ilgili
    /// istemcilere (mutfak ekranı / ayarlar) iletir. Test amaçlı public.
    /// </summary>
    public void SimulatePrinterAlert(string printer, string kind = "unreachable") =>
        demoHub?.EmitPrinterAlert(new PrinterAlertEvent(
            printer, kind, LocalizationService.DemoPrinterAlertDescription, 2, LocalizationService.PrinterAlertPrinterUnreachable, 2, DateTimeOffset.Now));

    /// <summary>
    /// Builds a demo license record. Expiry, lease and refresh dates are counted from today's UTC
    /// date at 180 days, graceDays and 7 days. Warnings appear only for LeaseExpired, and a refresh
    /// is recommended for every state except Valid.
    /// </summary>
    private static LicenseStatusDto Status(
        LicenseStateCode state, bool isRestricted, bool isOperational, int graceDays = 24)
    {
        // Being restricted clears IsOperational while the capabilities still follow isOperational.
        // For example, (Valid, restricted, operational) gives IsOperational false but CanSell
        // true, and IsFullyValid true.
        var isGrace = isOperational && !isRestricted;
        // Any state not listed, including Expired, falls through to the expired message.
        var message = state switch
        {
            LicenseStateCode.Valid => LocalizationService.LicenseMsgActive,
            LicenseStateCode.LeaseExpired => LocalizationService.LicenseMsgGraceDemo,
            LicenseStateCode.Blocked => LocalizationService.LicenseMsgBlocked,
            LicenseStateCode.Suspended => LocalizationService.LicenseMsgSuspended,
            _ => LocalizationService.LicenseMsgExpired,
        };
        return new LicenseStatusDto(
            LocalizationService.DemoMachineCode,
            state, message,
            IsOperational: isGrace,
            IsFullyValid: isOperational && state == LicenseStateCode.Valid,
            IsRestricted: isRestricted,
            Capabilities: new LicenseCapabilitiesDto(
                CanSell: isOperational,
                CanCloseDay: isOperational,
                CanOpenNewDay: isOperational,
                CanUseFiscalDevice: isOperational,
                CanManage: isOperational,
                CanAdvancedReport: isOperational),
            Modules: DemoModules.Select(m => new LicensedModuleDto(m, ModuleName(m))).ToList(),
            Warnings: state == LicenseStateCode.LeaseExpired ? new[] { LocalizationService.LicenseFeatureProductEdit } : Array.Empty<string>(),
            RefreshRecommended: state != LicenseStateCode.Valid,
            Serial: LocalizationService.DemoProvisioningRevision,
            TenantName: LocalizationService.DemoCompanyName,
            Edition: LocalizationService.DemoPlan,
            LicenseType: LocalizationService.DemoOwnerName,
            MaxTerminals: 4,
            ActiveTerminals: 1,
            ExpiresAt: DateTime.UtcNow.Date.AddDays(180),
            LeaseExpiresAt: DateTime.UtcNow.Date.AddDays(graceDays),
            RefreshAfter: DateTime.UtcNow.Date.AddDays(7),
            CheckedAt: DateTimeOffset.UtcNow);
    }

    private static string ModuleName(LicensedModule m) => ModuleNames.Of(m);

    public void SetLicense(LicenseStateCode state, bool isRestricted, bool isOperational = true)
    {
        lock (demoGate)
        {
            // A restricted license gets zero grace days, so its lease ends today. WithDemoModules
            // keeps whatever module list was already set.
            demoLicense = WithDemoModules(Status(state, isRestricted, isOperational,
                graceDays: isRestricted ? 0 : 24));
        }
        // The event is raised after the lock is released. It reports the isOperational argument
        // rather than the record's computed IsOperational.
        demoHub?.EmitLicenseStatus(new LicenseStatusChangedEvent(
            state,
            demoLicense.Message,
            isOperational, isRestricted, DateTimeOffset.Now));
    }

    /// <summary>
    /// Cihaz ödeme ihlali demo tetikleyicisi. <paramref name="daysLeft"/> ≤ 0 → ödeme süresi doldu (kritik);
    /// null → mali cihaz bağlantı bilgisi kaldırılır. Test ekranındaki kapak/overlay akışını doğrular.
    /// </summary>
    public void SetFiscalDeviceUnpaid(int? daysLeft, string vendor = "Token", string? serial = "AV0000123456")
    {
        // A null daysLeft leaves the link null, which clears any fiscal link from the license.
        FiscalLinkDto? link = null;
        if (daysLeft is { } d)
        {
            // For example, 5 gives a formatted five-day message, DaysLeft 5 and a grace end five
            // days ahead. -3 counts as expired: DaysLeft is null, and Math.Max clamps the grace
            // end to now.
            var expired = d <= 0;
            var message = expired
                ? LocalizationService.LicensePaymentExpired
                : string.Format(CultureInfo.InvariantCulture, LocalizationService.LicensePaymentDaysFormat, d);
            // A missing serial appends a check hint to the message and marks the device as not
            // found.
            if (serial is null)
            {
                message += LocalizationService.LicenseSerialCheckHint;
            }
            // The displayed text depends on expiry: an expired device shows the computed message,
            // otherwise a generic payment-required line. The computed message always goes into
            // Warning.
            link = new FiscalLinkDto(
                expired,
                false,
                "DeviceUnpaid",
                null,
                1,
                LocalizationService.LicenseFiscalLockBanner,
                expired ? message : LocalizationService.LicenseFiscalPaymentStillRequired,
                null,
                new FiscalDeviceDto(
                    Vendor: vendor,
                    Serial: serial,
                    Status: serial is null ? LocalizationService.LicenseFiscalDeviceNotFound : LocalizationService.LicenseFiscalDeviceLinked,
                    Closed: expired,
                    DaysLeft: expired ? null : d,
                    GraceUntil: DateTime.UtcNow.AddDays(Math.Max(0, d)),
                    Warning: message));
        }
        lock (demoGate)
        {
            // Only FiscalLink is replaced, and all other license fields are kept.
            demoLicense = demoLicense with { FiscalLink = link };
        }
    }

    /// <summary>Mevcut demo lisansının modül listesini yeni durumda korur.</summary>
    private LicenseStatusDto WithDemoModules(LicenseStatusDto status)
    {
        // On the first call demoLicense is null, so the freshly built status keeps its own
        // DemoModules list.
        return demoLicense is not null ? status with { Modules = demoLicense.Modules } : status;
    }

    public void SetLicensedModules(params Galvotec.Pos.Contracts.Licensing.LicensedModule[] modules)
    {
        lock (demoGate)
        {
            // Relies on demoLicense already existing. The module list is replaced wholesale in the
            // given order, with any duplicates kept.
            demoLicense = demoLicense! with
            {
                Modules = modules.Select(m => new LicensedModuleDto(m, ModuleName(m))).ToList()
            };
        }
    }

    /// <summary>Demo'da kapalı lisans modunda mutasyonlar reddedilir (canlı çalışma ile denge).</summary>
    private void RequireDemoOperational()
    {
        // A non-operational license is reported as blocked before the restricted check runs, so
        // the read-only error applies only to an operational license that is also restricted.
        if (!demoLicense!.IsOperational)
        {
            throw AdminApiFailure(LocalizationService.ErrorLicenseBlockedState, LocalizationService.ErrorReasonLicenseInsufficient, HttpStatusCode.Forbidden);
        }
        if (demoLicense.IsRestricted)
        {
            throw AdminApiFailure(LocalizationService.ErrorLicenseGraceTitle, LocalizationService.ErrorReasonLicenseReadOnly, HttpStatusCode.Forbidden);
        }
    }
}
