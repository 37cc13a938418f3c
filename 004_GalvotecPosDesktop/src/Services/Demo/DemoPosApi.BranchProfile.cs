using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<SupplierPurchaseReportDto> GetPurchaseReportAsync(DateOnly from, DateOnly to, Guid? supplierId = null, CancellationToken ct = default)
        => Prep(() =>
        {
            Gate(purchase: true);
            ValidateRange(from, to);

            // Yalnızca alış tipi depo belgeleri — fatura (1) + fiş (6)
            var purchases = _stockDocuments.Values
                .Where(d => (d.DocumentType is StockDocumentType.Purchase or StockDocumentType.Purchase) &&
                            d.DocumentDate >= from && d.DocumentDate <= to &&
                            (supplierId is null || d.SupplierId == supplierId))
                .OrderByDescending(d => d.CreatedAt)
                .Select(d => (Raw: d, Document: StockDocument(d)))
                .ToList();

            // Documents without a supplier name are grouped under a shared placeholder name, while
            // the supplier id still keeps such groups apart.
            var bySupplier = purchases
                .GroupBy(x => new { x.Raw.SupplierId, Name = x.Raw.SupplierName ?? Strings.StockNoSupplier })
                .Select(g =>
                {
                    // Invoices alone feed the net, VAT and gross totals; receipts are kept apart
                    // so they do not inflate the invoiced amounts.
                    var docs = g.Where(x => x.Raw.DocumentType == StockDocumentType.Purchase).ToList();
                    var receipts = g.Where(x => x.Raw.DocumentType == StockDocumentType.Purchase).ToList();
                    return new SupplierPurchaseDto(
                        g.Key.SupplierId, g.Key.Name,
                        g.Count(),
                        docs.Sum(x => x.Document.NetTotal),
                        docs.Sum(x => x.Document.VatTotal),
                        docs.Sum(x => x.Document.GrossTotal),
                        receipts.Sum(x => Math.Abs(x.Document.NetTotal)));
                })
                .OrderByDescending(s => s.NetTotal)
                .ToList();

            return new SupplierPurchaseReportDto(
                from, to,
                bySupplier.Sum(s => s.NetTotal),
                bySupplier.Sum(s => s.VatTotal),
                bySupplier.Sum(s => s.GrossTotal),
                bySupplier,
                purchases.Select(x => StockSummary(x.Raw)).ToList());
        });

    // ===================== Çok şubeli yönetim =====================

    private void BmGate(bool manage)
    {
        // The module licence is checked for reads as well; the operational and expiry checks apply
        // only to changes.
        Lic(LicensedModule.MultiLocation);
        if (manage)
        {
            if (!ymv.IsOperational) throw Http(Strings.DevicesLicenseRevoked!, Strings.DevicesLicenseRevoked!, System.Net.HttpStatusCode.Forbidden);
            if (ymv.IsRestricted) throw Http(Strings.DevicesLicenseExpired, Strings.DevicesLicenseExpired, System.Net.HttpStatusCode.Forbidden);
        }
        Auth(Permission.BranchManage);
    }

    public Task<BranchProfileDto> GetBranchProfileAsync(CancellationToken ct = default) => Prep(() => _branchProfile);

    public Task<BranchProfileDto> SaveBranchProfileAsync(BranchProfileRequest r, CancellationToken ct = default)
        => Prep(() =>
        {
            BmGate(manage: true);
            // The code must start with an upper-case letter and be 2 to 20 characters long, for
            // example "IST-01"; lower-case input is rejected rather than upper-cased, so the later
            // ToUpperInvariant never changes a valid value.
            if (!System.Text.RegularExpressions.Regex.IsMatch(r.BranchCode ?? "", @"^[A-Z][A-Z0-9-]{1,19}$"))
                throw Http(Strings.CommonInvalidRequest, Strings.BranchProfileCodeFormat, System.Net.HttpStatusCode.UnprocessableEntity);
            _branchProfile = _branchProfile with
            {
                BranchCode = r.BranchCode!.ToUpperInvariant(),
                BranchName = r.BranchName.Trim(),
                HeadOfficeName = As(r.HeadOfficeName)
            };
            return _branchProfile;
        });

    public Task<IReadOnlyList<MenuPackageImportDto>> GetMenuPackageImportsAsync(int take = 20, CancellationToken ct = default)
        => Prep<IReadOnlyList<MenuPackageImportDto>>(() =>
        {
            BmGate(manage: false);
            // The page size is clamped, so take = 0 returns one entry and take = 500 returns 100.
            return _menuPackageImports.OrderByDescending(i => i.ImportedAt).Take(Math.Clamp(take, 1, 100)).ToList();
        });

    /// <summary>Uygulanan merkez menü paketi sayısı (demo gözlem için açık).</summary>
    public int MenuImportsApplied { get => _menuImportsApplied; private set => _menuImportsApplied = value; }

    public Task<MenuPackageImportResultDto> ImportMenuPackageAsync(ImportMenuPackageRequest r, CancellationToken ct = default)
        => Prep(() => ImportPackage(r));

    private MenuPackageImportResultDto ImportPackage(ImportMenuPackageRequest r)
    {
        BmGate(manage: true);
        var env = r.Package;
        if (env.Format != MenuPackageEnvelope.FormatV1 || string.IsNullOrWhiteSpace(env.Kid) ||
            string.IsNullOrWhiteSpace(env.Sig))
            throw Http(Strings.MenuPackInvalidFile, Strings.MenuPackNotRecognized, System.Net.HttpStatusCode.UnprocessableEntity);
        if (env.Kid != DemoMenuKeyId)
            throw Http(Strings.MenuPackInvalidFile, Strings.MenuPackUnknownSigner, System.Net.HttpStatusCode.UnprocessableEntity);
        byte[] payloadBytes;
        MenuPackagePayload payload;
        try
        {
            payloadBytes = MenuPackageReader.Base64UrlDecode(env.Payload);
            payload = JsonSerializer.Deserialize<MenuPackagePayload>(payloadBytes, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                      ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw Http(Strings.MenuPackInvalidFile, Strings.MenuPackContentUnreadable, System.Net.HttpStatusCode.UnprocessableEntity);
        }
        // The signature is compared against the decoded payload bytes, so it is only checked after
        // decoding succeeds; a bad Base64 or JSON body reports unreadable content rather than a
        // signature mismatch.
        if (env.Sig != Sign(payloadBytes))
            throw Http(Strings.MenuPackInvalidFile, Strings.MenuPackSignatureMismatch, System.Net.HttpStatusCode.UnprocessableEntity);
        if (payload.TenantId != DemoTenantId)
            throw Http(Strings.MenuPackWrongTenant, Strings.MenuPackWrongTenant, System.Net.HttpStatusCode.UnprocessableEntity);
        // An empty branch list means the package targets every branch; otherwise the current
        // branch code must appear, compared without regard to case.
        if (payload.BranchCodes.Count > 0 && !payload.BranchCodes.Contains(_branchProfile.BranchCode, StringComparer.OrdinalIgnoreCase))
            throw Http(Strings.MenuPackWrongTenant, Strings.MenuPackNotForBranch + _branchProfile.BranchCode + Strings.MenuPackNotForBranch2, System.Net.HttpStatusCode.UnprocessableEntity);
        // Versions must strictly increase: re-importing the same version is rejected as already
        // applied, so a package can be applied once at most.
        if (payload.Version <= _branchProfile.LastMenuVersion)
            throw Http(Strings.MenuPackStaleVersion, Strings.MenuPackAlreadyApplied +
                payload.Version + Strings.MenuPackAlreadyApplied2 + _branchProfile.LastMenuVersion + Strings.MenuPackAlreadyApplied3, System.Net.HttpStatusCode.UnprocessableEntity);

        // The counts are computed before anything is written, so a dry run reports exactly what a
        // real import would create or update.
        int cr = 0, cu = 0, pr = 0, pu = 0, ms = 0, moCr = 0, moUp = 0, poSkip = 0;
        var warnings = new List<string>();
        foreach (var c in payload.Categories) { if (_centralIds.ContainsKey(c.Id)) cu++; else cr++; }
        foreach (var g in payload.ModifierGroups) { if (_centralIds.ContainsKey(g.Id)) moUp++; else moCr++; }
        foreach (var p in payload.Products) { if (_centralIds.ContainsKey(p.Id)) pu++; else pr++; }
        var centralProducts = payload.Products.Select(p => p.Id).ToHashSet();
        // Counts active local items whose key is absent from the package's products; only keys
        // that map to an existing entry in _products are considered, so _products is never indexed with a
        // missing key.
        ms = _centralIds.Where(kv => _products.ContainsKey(kv.Value)).ToList()
            .Count(kv => !centralProducts.Contains(kv.Key) && _products[kv.Value].IsActive);
        // Overrides for this branch are counted as skipped, not applied.
        poSkip = payload.PriceOverrides.Count(o => string.Equals(o.BranchCode, _branchProfile.BranchCode, StringComparison.OrdinalIgnoreCase));
        // A tax rate is warned about only when no local rate has the same percentage; the import
        // still proceeds.
        foreach (var t in payload.TaxRates.Where(t => _taxRates.Values.All(x => x.RatePercent != t.RatePercent)))
            warnings.Add(string.Format(Strings.MenuPackWarnNoMapping, t.RatePercent));

        // A dry run returns the same result but leaves the menu, profile, history and counter
        // untouched.
        if (!r.DryRun)
        {
            ApplyMenuPackage(payload);
            // LastMenuVersion is raised here, so the next import of this or any older version
            // fails the version check.
            _branchProfile = _branchProfile with { LastMenuVersion = payload.Version, LastMenuPackageId = payload.PackageId, LastMenuImportedAt = DateTimeOffset.Now };
            _menuPackageImports.Add(new MenuPackageImportDto(Guid.NewGuid(), payload.PackageId, payload.Version,
                new DateTimeOffset(payload.IssuedAt, TimeSpan.Zero), DateTimeOffset.Now,
                Session()!.UserName, env.Kid, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payloadBytes)).ToLowerInvariant(),
                string.Format(Strings.MenuPackSummary, pr, pu, ms)));
            MenuImportsApplied++;
            Persist();
        }
        return new MenuPackageImportResultDto(payload.PackageId, payload.Version, r.DryRun, cr, cu, pr, pu, ms, moCr, moUp, poSkip, warnings);
    }
}
