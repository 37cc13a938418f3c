/*
 * Handles the licensing side of the integration endpoints: starting a trial, building module lists
 * for the store and supported-module views, and adding Pavo receipt data to a fiscal status. Trial
 * start first returns early for a local caller's already completed request. Otherwise it gates and
 * validates the input, calls the license client, saves a security event and reports the active
 * device count. Both module lists walk ModuleCatalog.All and check each module against the license
 * status. The fiscal step reads orders, payments and Z reports without change tracking.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
    private static async Task<TrialStartResultDto> StartTrialAsync(TrialStartRequestDto r, Server.Integration.Licensing.ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct)
    {
        // A local-machine caller whose TrialKey already completed gets the current trial back,
        // skipping EnsureTrialAllowedAsync, validation and the license call.
        if (Server.Security.NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress)
            && license.IsCompletedTrialRequest(TrialKey(r)))
        {
            var completedStatus = license.Current;
            var completedDbDeviceCount = await db.Devices.CountAsync(d => d.IsActive, ct);
            // A missing trial end becomes the current UTC time, and a null day count becomes 0.
            return new TrialStartResultDto(ToDto(license, completedDbDeviceCount), completedStatus.TrialEndsAt ?? DateTime.UtcNow, completedStatus.DaysUntil(completedStatus.TrialEndsAt) ?? 0);
        }

        await EnsureTrialAllowedAsync(license, db, http, ct);

        // Field errors are collected first and thrown once, so every failing field is reported
        // together under its camel-case key.
        var errors = new Dictionary<string, string[]>();
        var phone = Server.Integration.Licensing.TrialPhone.Normalize(r.Phone);
        if (phone is null) errors["phone"] = new[] { "Geçerli bir cep telefonu girin (05XX XXX XX XX)." };
        if (!r.KvkkAccepted) errors["kvkkAccepted"] = new[] { "KVKK aydınlatma metnini onaylayın." };
        // Only an explicit false fails this check.
        if (r.AgreementAccepted == false) errors["agreementAccepted"] = new[] { "Lisans ve Hizmet Sözleşmesini kabul edin." };
        if (r.ChallengeId == Guid.Empty) errors["challengeId"] = new[] { "Önce telefonunuza doğrulama kodu isteyin." };
        if (errors.Count > 0) throw new Infrastructure.RequestValidationException(errors);

        // phone! cannot be null here because a null phone throws above. A BusinessType outside the
        // enum is sent as Other.
        var started = await license.StartTrialAsync(new Galvotec.Pos.Licensing.Client.TrialSignup
        {
            ChallengeId = r.ChallengeId,
            Code = r.OtpCode,
            FullName = r.FullName,
            BusinessName = r.BusinessName,
            Phone = phone!,
            Email = OptionalText(r.Email),
            City = OptionalText(r.City),
            District = OptionalText(r.District),
            BusinessType = (Enum.IsDefined(r.BusinessType) ? r.BusinessType : TrialBusinessType.Other).ToString(),
            KvkkAccepted = r.KvkkAccepted,
            CommercialConsent = r.MarketingAccepted,
            AgreementAccepted = r.AgreementAccepted,
            IdempotencyKey = TrialKey(r),
        }, ct);
        var status = started;
        // When no license id is returned, "-" is logged as the target.
        db.AddSecurityEvent("license.trial-start", "License", status.License?.LicenseId.ToString() ?? "-");
        await db.SaveChangesAsync(ct);
        var activeDbDeviceCount = await db.Devices.CountAsync(d => d.IsActive, ct);
        return new TrialStartResultDto(ToDto(license, activeDbDeviceCount), status.TrialEndsAt ?? DateTime.UtcNow, status.DaysUntil(status.TrialEndsAt) ?? 0);
    }

    /// <summary>
    /// A catalog item's name, description and price override the local texts. Currency falls back
    /// from the item to the catalog to "TRY". A module is purchasable only if it is unowned, the
    /// status is not a trial and a license exists.
    /// </summary>
    private static IReadOnlyList<StoreModuleDto> StoreModuleDtos(Server.Integration.Licensing.StoreCatalog? catalog, LicenseStatus s)
        => ModuleCatalog.All.Select(m =>
        {
            var item = catalog?.Items.FirstOrDefault(i => i.Module == m);
            var owned = s.Modules.Contains(m);
            return new StoreModuleDto(
                (LicensedModule)m,
                item?.DisplayName ?? ModuleCatalog.DisplayName(m),
                item?.Description ?? Server.Integration.Licensing.ModuleTexts.Description(m),
                item?.AnnualPrice,
                item?.Currency ?? catalog?.Currency ?? "TRY",
                owned,
                !owned && !s.IsTrial && s.License is not null,
                item?.Gross);
        }).ToList();

    /// <summary>Sunucu Türkçe metni tek yerden üretir: ModuleCatalog.DisplayName'i okur.</summary>
    private static IReadOnlyList<LicenseCatalogModuleDto> SupportedModuleDtos(LicenseStatus s)
        => ModuleCatalog.All.Select(m => new LicenseCatalogModuleDto((LicensedModule)m, ModuleCatalog.DisplayName(m), s.Modules.Contains(m))).ToList();

    private static async Task<FiscalStatusDto> WithPavoReceiptInfoAsync(FiscalStatusDto dto, PosDbContext db, CancellationToken ct)
    {
        // Other vendors are returned unchanged.
        if (!string.Equals(dto.Vendor, "Pavo", StringComparison.OrdinalIgnoreCase)) return dto;

        // Receipt numbers starting with "BF-" or "EGITIM-" are excluded here and in the payment
        // query.
        var lastOrder = await db.Orders.AsNoTracking()
            .Where(o => o.FiscalReceiptNo != null && !o.FiscalReceiptNo.StartsWith("BF-") && !o.FiscalReceiptNo.StartsWith("EGITIM-") && o.ClosedAt != null)
            .OrderByDescending(o => o.ClosedAt)
            .Select(o => new { No = o.FiscalReceiptNo, At = o.ClosedAt })
            .FirstOrDefaultAsync(ct);

        var lastPayment = await db.Orders.AsNoTracking()
            .SelectMany(o => o.Payments)
            .Where(p => p.FiscalReceiptNo != null && !p.FiscalReceiptNo.StartsWith("BF-") && !p.FiscalReceiptNo.StartsWith("EGITIM-"))
            .OrderByDescending(p => p.CreatedAt)
            .Select(p => new { No = p.FiscalReceiptNo, At = (DateTimeOffset?)p.CreatedAt })
            .FirstOrDefaultAsync(ct);

        // The newer of the two wins. For example, a payment at 10:05 beats an order closed at
        // 10:00, and a tie keeps the order's number.
        var lastDocumentNo = lastPayment is not null && (lastOrder is null || lastPayment.At > lastOrder.At)
            ? lastPayment.No
            : lastOrder?.No;

        // A Z number reported in the DTO is kept. Otherwise the latest positive Z report for the
        // same device is used, or null if there is none.
        var currentZNo = dto.CurrentZNo ?? await db.FiscalReports.AsNoTracking()
            .Where(r => r.IsZReport && r.DeviceId == dto.DeviceId && r.ZNo > 0)
            .OrderByDescending(r => r.TakenAt)
            .Select(r => (int?)r.ZNo)
            .FirstOrDefaultAsync(ct);

        // NoEku is always set to true for Pavo.
        return dto with { CurrentZNo = currentZNo, LastDocumentNo = lastDocumentNo, NoEku = true };
    }
}
