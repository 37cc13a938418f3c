/*
 * Serves license activation, offline license responses, first-run setup, print job listing and
 * store quotes, all reading one shared ServerLicense. The license-changing handlers follow one
 * order: check the permission or setup state, change the license, record a security event, save,
 * then count active devices and build the status with ToDto. Setup handlers take no permission
 * context and are gated only by RequireSetup. Quote handlers call RequirePurchasable first, then
 * reject requests the current license already covers, and only then call the store client.
 */
using Microsoft.AspNetCore.Http.Features;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
  static async Task<LicenseStatusDto> Activate(
      OpContextFactory f, ActivateLicenseRequest r,
      ServerLicense license, PosDbContext db,
      Branch.BranchService branch, CancellationToken ct)
  {
    (await f.CreateAsync("license.activate", false, ct)).Require(Permission.ManageSettings);
    await license.ActivateAsync(r.LicenseKey, ct);
    // The license id is read after activation, so the event records the newly applied license, or
    // "-" when none is loaded.
    db.AddSecurityEvent("license.activate", "License", license.Current.License?.LicenseId.ToString() ?? "-");
    await db.SaveChangesAsync(ct);
    // Runs after the save and only when the activated license includes MultiLocation.
    if (license.Has(LicenseModule.MultiLocation))
      await branch.EnsureAutomaticCodeAsync(ct: ct);
    // Only active devices are counted; ToDto reports this number as the third usage value beside
    // the licensed limits.
    var devices = await db.Devices.CountAsync(d => d.IsActive, ct);
    return ToDto(license, devices, null);
  }

  static async Task<LicenseStatusDto> ApplyOfflineResponse(
      OpContextFactory f, ApplyOfflineResponseRequest r,
      ServerLicense license, PosDbContext db, CancellationToken ct)
  {
    (await f.CreateAsync("license.offline-apply", false, ct)).Require(Permission.ManageSettings);
    await license.ApplyOfflineResponseAsync(r.Challenge, r.Response);
    db.AddSecurityEvent("license.offline-apply", "License", license.Current.License?.LicenseId.ToString() ?? "-");
    await db.SaveChangesAsync(ct);
    var devices = await db.Devices.CountAsync(d => d.IsActive, ct);
    return ToDto(license, devices, null);
  }

  /// <summary>
  /// The nullable contracts status is cast to the queue's enum by numeric value; a null status
  /// stays null.
  /// </summary>
  static async Task<List<PrintJobDto>> List(PrintingHost host, Galvotec.Pos.Contracts.Printing.PrintJobStatus? status, CancellationToken ct)
      => (await host.Service.Queue.GetJobsAsync((Galvotec.Pos.Printing.Queue.PrintJobStatus?)status, ct)).Select(PrintingSettingsMapper.ToDto).ToList();

  static Task<IResult> GetSetup(ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct)
      => SetupResult(license, db, http, ct);

  /// <summary>
  /// No OpContextFactory is used here, so RequireSetup is the only guard; the Diag markers show how
  /// far activation got if a step throws.
  /// </summary>
  static async Task<LicenseStatusDto> ActivateSetup(
      SetupActivateRequest r, ServerLicense license, PosDbContext db,
      HttpContext http, CancellationToken ct)
  {
    RequireSetup(license);
    Diag("server.setup.activate.start");
    await license.ActivateAsync(r.LicenseKey, ct);
    Diag("server.setup.activate.applied");
    db.AddSecurityEvent("license.setup-activate", "License", license.Current.License?.LicenseId.ToString() ?? "-");
    await db.SaveChangesAsync(ct);
    Diag("server.setup.activate.saved");
    var devices = await db.Devices.CountAsync(d => d.IsActive, ct);
    Diag("server.setup.activate.done");
    return ToDto(license, devices, null);
  }

  /// <summary>
  /// Repeats ActivateSetup's steps with its own event name and markers; the claim counts as
  /// verified once ActivateAsync accepts the key.
  /// </summary>
  static async Task<LicenseStatusDto> VerifySetupClaim(
      SetupClaimVerifyRequest r, ServerLicense license, PosDbContext db,
      HttpContext http, CancellationToken ct)
  {
    RequireSetup(license);
    Diag("server.setup.claim.start");
    await license.ActivateAsync(r.LicenseKey, ct);
    Diag("server.setup.claim.verified");
    db.AddSecurityEvent("license.setup-claim", "License", license.Current.License?.LicenseId.ToString() ?? "-");
    await db.SaveChangesAsync(ct);
    Diag("server.setup.claim.saved");
    var devices = await db.Devices.CountAsync(d => d.IsActive, ct);
    Diag("server.setup.claim.done");
    return ToDto(license, devices, null);
  }

  /// <summary>
  /// Builds the setup status from the current license status, the active device count, the resolved
  /// download URL and the Firebase options.
  /// </summary>
  private static async Task<IResult> SetupResult(ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct)
  {
    var published = WebConfigSetup.ResolveTrustedDownloadUrl(http.RequestServices.GetRequiredService<IConfiguration>());
    var devices = await db.Devices.CountAsync(d => d.IsActive, ct);
    var status = ToDto(license, devices, null);
    // A missing Firebase section yields null options, so DatabaseUrl and ProjectId are returned as
    // null.
    var firebase = http.RequestServices.GetRequiredService<IConfiguration>().GetSection(FirebaseRealtimeOptions.SectionName).Get<FirebaseRealtimeOptions>();
    return Results.Ok(new ServerSetupStatusDto(status.State, status.HardwareId, status.Edition?.ToString(),
      status.ExpiresAt, status.Features, published, null, firebase?.DatabaseUrl, firebase?.ProjectId));
  }

  private static void RequireSetup(ServerLicense license)
  {
    // Setup endpoints can only run before activation; after that, changes go through the
    // permission-checked endpoints.
    if (license.IsActivated) throw new DomainException("setup_already_completed");
  }

  /// <summary>
  /// When the state is Expired or Blocked and no grace period is active, modules, limits, remaining
  /// days and purchase options are all emptied, but the device count is kept. Otherwise remaining
  /// days are truncated: an expiry 10.7 days away gives 10, and a past expiry is clamped to 0.
  /// Every caller here passes null for edition.
  /// </summary>
  private static LicenseStatusDto ToDto(ServerLicense license, int deviceCount, string? edition)
      => (license.Current.State == LicenseState.Expired || license.Current.State == LicenseState.Blocked) && !license.Current.GraceActive
          ? new LicenseStatusDto(license.Current.State, license.Current.Message, license.Current.HardwareId,
              license.Current.License?.ExpiresAt, [], new LicenseUsageLimitDto(0, 0, deviceCount),
              license.CanPurchase, license.LastServerChecksum, edition, 0, [])
          : new LicenseStatusDto(license.Current.State, license.Current.Message, license.Current.HardwareId,
              license.Current.License?.ExpiresAt, license.Current.Modules,
              new LicenseUsageLimitDto(license.Current.License?.MaxTerminalCount ?? 0,
                  license.Current.License?.MaxUserCount ?? 0, deviceCount),
              license.CanPurchase, license.LastServerChecksum, edition,
              license.Current.License == null ? 0 : Math.Max(0, (int)(license.Current.License.ExpiresAt - DateTimeOffset.UtcNow).TotalDays),
              license.PurchaseOptions.Select(o => new LicensePurchaseOptionDto(o.Module, new StoreModuleQuote(ModuleCatalog.DisplayName(o.Module), o.MonthlyTotal))).ToArray());

  static async Task<StoreQuoteDto> GetStoreQuote(LicensedModule module, ServerLicense license, IStoreClient store, CancellationToken ct)
  {
    RequirePurchasable(license);
    // A module already present in the current modules gets no quote.
    if (license.Current.Modules.Contains(module))
      throw new DomainException("store_request_failed", $"{ModuleCatalog.DisplayName(module)} modülü zaten açık.");
    return await store.GetModuleQuoteAsync(module, ct);
  }

  static async Task<StoreQuoteDto> GetUpgradeQuote(string edition, ServerLicense license, IStoreClient store, CancellationToken ct)
  {
    RequirePurchasable(license);
    // The parse ignores case; IsDefined also rejects numeric text such as "7", which parses but
    // names no member.
    if (!Enum.TryParse<Edition>(edition, true, out var target) || !Enum.IsDefined(target))
      throw new RequestValidationException(new() { ["edition"] = ["Paket: Starter, Professional ya da Enterprise."] });
    var current = license.Current.License;
    // Editions are compared by their numeric order, so only a higher member passes; with no
    // license loaded, any defined edition is allowed.
    if (current != null && target <= current.Edition)
      throw new DomainException("store_request_failed", "Yalnız üst pakete yükseltme yapılabilir.");
    return await store.GetUpgradeQuoteAsync(target, ct);
  }
}
