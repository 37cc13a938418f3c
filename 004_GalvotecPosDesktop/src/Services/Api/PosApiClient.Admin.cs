using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// The <see cref="IPosApi"/> / <see cref="IMenuBoardApi"/> members that had no REST body yet:
/// setup, users and devices, backups, bank end-of-day, cash withdrawals, account customers,
/// printer discovery, PIN recovery, product bulk edits, promotions and the menu board. Routes are
/// the server's (contracts constants where they exist).
/// </summary>
public sealed partial class PosApiClient
{
    // ---------------- first setup, users, devices ----------------
    public async Task SetupAsync(SetupRequest request, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Post, PosApi.Routes.Setup, request, auth: false, timeout: SetupTimeout, ct: ct).ConfigureAwait(false);
    }

    public Task<UserDto?> UnlockUserAsync(Guid userId, CancellationToken ct = default)
        => TryPostAsync<UserDto>($"{PosApi.Routes.Users}/{userId}/unlock", new { }, ct);

    public Task<ResetPinResponse> ResetUserPinAsync(Guid userId, ResetPinRequest request, string approvalPin, CancellationToken ct = default)
        => PostAsync<ResetPinResponse>($"{PosApi.Routes.Users}/{userId}/reset-pin", request, ct, approvalPin);

    public Task<DeviceDto> UpdateDeviceAsync(Guid deviceId, UpdateDeviceRequest request, CancellationToken ct = default)
        => PutAsync<DeviceDto>($"{PosApi.Routes.Devices}/{deviceId}", request, ct);

    public Task<DeviceDto> UnlockDeviceAsync(Guid deviceId, CancellationToken ct = default)
        => PostAsync<DeviceDto>($"{PosApi.Routes.Devices}/{deviceId}/unlock", new { }, ct);

    // ---------------- account customers ----------------
    public Task<PagedResult<CustomerSummaryDto>> SearchAccountCustomersAsync(string? term, bool withBalance, CancellationToken ct = default)
        => GetAsync<PagedResult<CustomerSummaryDto>>(PosApi.Routes.Customers + Query(
            ("search", string.IsNullOrWhiteSpace(term) ? null : term.Trim()),
            ("accountOnly", "true"),
            ("withBalance", withBalance ? "true" : null),
            ("pageSize", "200")), ct);

    public Task<CustomerDto> TakeAccountPaymentAsync(Guid customerId, AccountPaymentRequest request, CancellationToken ct = default)
        => PostAsync<CustomerDto>($"{PosApi.Routes.Customers}/{customerId}/account/payments", request, ct, idem: IdempotencyToken.New());

    // ---------------- backups ----------------
    public async Task<IReadOnlyList<BackupEntryDto>> GetBackupsAsync(CancellationToken ct = default)
        => await GetAsync<List<BackupEntryDto>>(PosApi.Routes.Backup, ct).ConfigureAwait(false);

    public Task<BackupEntryDto> CreateBackupAsync(CreateBackupNowRequest request, CancellationToken ct = default)
        => PostAsync<BackupEntryDto>(PosApi.Routes.Backup, request, ct, timeout: TimeSpan.FromMinutes(5));

    public Task<BackupSettingsDto> GetBackupSettingsAsync(CancellationToken ct = default)
        => GetAsync<BackupSettingsDto>(PosApi.Routes.BackupSettings, ct);

    public Task<BackupSettingsDto> SaveBackupSettingsAsync(UpdateBackupSettingsRequest request, CancellationToken ct = default)
        => PutAsync<BackupSettingsDto>(PosApi.Routes.BackupSettings, request, ct);

    public Task<RestoreBackupResultDto> RestoreBackupAsync(RestoreBackupRequest request, string approvalPin, CancellationToken ct = default)
        => PostAsync<RestoreBackupResultDto>(PosApi.Routes.BackupRestore, request, ct, approvalPin, timeout: TimeSpan.FromMinutes(10));

    /// <summary>Streams one backup file into <paramref name="destination"/> (which the caller owns).</summary>
    public async Task DownloadBackupAsync(string fileName, Stream destination, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, $"{PosApi.Routes.BackupFiles}/{Uri.EscapeDataString(fileName)}",
            timeout: TimeSpan.FromMinutes(10), ct: ct).ConfigureAwait(false);
        await response.Content.CopyToAsync(destination, ct).ConfigureAwait(false);
    }

    /// <summary>Uploads a backup file as the raw request body; the file name goes in the query as a hint.</summary>
    public async Task<BackupImportResultDto> ImportBackupAsync(Stream source, string fileName, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Post,
            PosApi.Routes.BackupImport + Query(("fileName", System.IO.Path.GetFileName(fileName))),
            timeout: TimeSpan.FromMinutes(10),
            configure: req =>
            {
                var content = new StreamContent(source, 64 * 1024);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                req.Content = content;
            }, ct: ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<BackupImportResultDto>(PosJson.Options, ct).ConfigureAwait(false)
               ?? throw new ApiException(response.StatusCode, "empty_response", "Boş yedek içe aktarma yanıtı.");
    }

    // ---------------- bank end of day ----------------
    public Task<BankEodStatusDto> GetBankEodStatusAsync(CancellationToken ct = default)
        => GetAsync<BankEodStatusDto>(PosApi.Routes.FiscalBankEod, ct);

    public Task<BankEodStatusDto> RetryBankEodAsync(CancellationToken ct = default)
        => PostAsync<BankEodStatusDto>(PosApi.Routes.FiscalBankEod + "/retry", new { }, ct, timeout: FiscalCancelTimeout);

    // ---------------- cash withdrawals ----------------
    public Task<CashSessionDto> AddCashWithdrawalAsync(Guid sessionId, CashWithdrawalRequest request, string approvalPin, CancellationToken ct = default)
        => PostAsync<CashSessionDto>($"{ApiRoutes.CashOps}/withdrawals/{sessionId}", request, ct, approvalPin, idem: IdempotencyToken.New());

    public async Task<IReadOnlyList<OpenCashWithdrawalDto>> GetOpenCashWithdrawalsAsync(CancellationToken ct = default)
        => await GetAsync<List<OpenCashWithdrawalDto>>(ClientRoutes.CashOpsOpenWithdrawals, ct).ConfigureAwait(false);

    public async Task SettleCashWithdrawalAsync(Guid movementId, CashWithdrawalSettleRequest request, string approvalPin, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Post, ClientRoutes.CashOpsSettle(movementId), request, approvalPin, ct: ct).ConfigureAwait(false);
    }

    public Task<CashWithdrawalReportDto> GetCashWithdrawalReportAsync(DateOnly from, DateOnly to, string user, CashWithdrawalState? state,
        CancellationToken ct = default, string category = null!)
        => GetAsync<CashWithdrawalReportDto>(ClientRoutes.CashOpsWithdrawalReport + Query(
            ("from", Iso(from)), ("to", Iso(to)),
            ("user", string.IsNullOrWhiteSpace(user) ? null : user),
            ("category", string.IsNullOrWhiteSpace(category) ? null : category),
            ("state", state?.ToString())), ct);

    public Task<CashWithdrawalSettingsDto> GetCashWithdrawalSettingsAsync(CancellationToken ct = default)
        => GetAsync<CashWithdrawalSettingsDto>(ClientRoutes.CashOpsWithdrawalSettings, ct);

    public Task<CashWithdrawalSettingsDto> SaveCashWithdrawalSettingsAsync(CashWithdrawalSettingsRequest request, CancellationToken ct = default)
        => PostAsync<CashWithdrawalSettingsDto>(ClientRoutes.CashOpsWithdrawalSettings, request, ct);

    // ---------------- printers ----------------
    public Task<PrinterScanResultDto> ScanPrintersAsync(CancellationToken ct = default)
        => PostAsync<PrinterScanResultDto>(PosApi.Routes.PrintingScan, new { }, ct, timeout: TimeSpan.FromSeconds(60));

    public Task<PrinterProbeResultDto> ProbePrinterAsync(PrinterProbeRequest request, CancellationToken ct = default)
        => PostAsync<PrinterProbeResultDto>(PosApi.Routes.PrintingProbe, request, ct, timeout: TimeSpan.FromSeconds(30));

    // ---------------- PIN recovery (anonymous; the device proves itself with its secret) ----------------
    private const string PinRecoveryBase = "/api/v1/auth/recovery";
    private const string AdminRecoveryCodePath = PinRecoveryApi.AdminRecoveryCode;

    public Task<PinRecoveryOptionsDto> GetPinRecoveryOptionsAsync(DeviceCredentials device, CancellationToken ct = default)
        => SendAsync<PinRecoveryOptionsDto>(HttpMethod.Post, PinRecoveryBase + "/options",
            new PinRecoveryDeviceRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret }, auth: false, ct: ct);

    public Task<CloudPinRecoveryStartedDto> StartCloudPinRecoveryAsync(DeviceCredentials device, CancellationToken ct = default)
        => SendAsync<CloudPinRecoveryStartedDto>(HttpMethod.Post, PinRecoveryBase + "/cloud/start",
            new PinRecoveryDeviceRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret }, auth: false, timeout: SetupTimeout, ct: ct);

    public Task<PinRecoveryTicketDto> VerifyCloudPinRecoveryAsync(DeviceCredentials device, Guid requestId, string code, CancellationToken ct = default)
        => SendAsync<PinRecoveryTicketDto>(HttpMethod.Post, PinRecoveryBase + "/cloud/verify",
            new VerifyCloudPinRecoveryRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, RequestId = requestId, Code = code },
            auth: false, timeout: SetupTimeout, ct: ct);

    public Task<CloudPinRecoveryStatusDto> GetCloudPinRecoveryStatusAsync(DeviceCredentials device, Guid requestId, CancellationToken ct = default)
        => SendAsync<CloudPinRecoveryStatusDto>(HttpMethod.Post, PinRecoveryBase + "/cloud/status",
            new CloudPinRecoveryStatusRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, RequestId = requestId },
            auth: false, ct: ct);

    public Task<PinRecoveryTicketDto> VerifyRecoveryCodeAsync(DeviceCredentials device, string code, CancellationToken ct = default)
        => SendAsync<PinRecoveryTicketDto>(HttpMethod.Post, PinRecoveryBase + "/code",
            new RecoveryCodeLoginRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, Code = code }, auth: false, ct: ct);

    public Task<PinRecoveryCompletedDto> CompletePinRecoveryAsync(DeviceCredentials device, string ticket, Guid userId, string newPin, CancellationToken ct = default)
        => SendAsync<PinRecoveryCompletedDto>(HttpMethod.Post, PinRecoveryBase + "/complete",
            new CompletePinRecoveryRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, Ticket = ticket, UserId = userId, NewPin = newPin },
            auth: false, ct: ct);

    public Task<AdminRecoveryCodeStatusDto> GetAdminRecoveryCodeStatusAsync(CancellationToken ct = default)
        => GetAsync<AdminRecoveryCodeStatusDto>(AdminRecoveryCodePath, ct);

    public Task<AdminRecoveryCodeDto> CreateAdminRecoveryCodeAsync(string approvalPin, CancellationToken ct = default)
        => PostAsync<AdminRecoveryCodeDto>(AdminRecoveryCodePath, new { }, ct, approvalPin);

    // ---------------- product bulk edits, stations ----------------
    public Task<ProductBulkResultDto> PreviewProductBulkAsync(ProductBulkRequest request, CancellationToken ct = default)
        => PostAsync<ProductBulkResultDto>(PosApi.Routes.ProductsBulkPreview, request, ct);

    public Task<ProductBulkResultDto> ApplyProductBulkAsync(ProductBulkRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<ProductBulkResultDto>(PosApi.Routes.ProductsBulk, request, ct, idem: idem ?? IdempotencyToken.New());

    public Task<ProductBulkResultDto> UndoProductBulkAsync(ProductBulkUndoRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<ProductBulkResultDto>(PosApi.Routes.ProductsBulkUndo, request, ct, idem: idem ?? IdempotencyToken.New());

    public Task<StationMoveResultDto> MoveStationsAsync(StationMoveRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostAsync<StationMoveResultDto>(PosApi.Routes.MenuStationsMove, request, ct, idem: idem ?? IdempotencyToken.New());

    // ---------------- promotions ----------------
    private const string PromotionsPath = PromotionRoutes.Base;

    public async Task<IReadOnlyList<PromotionSummaryDto>> GetPromotionsAsync(bool includeArchived = false, CancellationToken ct = default)
        => await GetAsync<List<PromotionSummaryDto>>(PromotionsPath + Query(("includeArchived", includeArchived ? "true" : null)), ct).ConfigureAwait(false);

    public Task<PromotionDto> GetPromotionAsync(Guid id, CancellationToken ct = default)
        => GetAsync<PromotionDto>($"{PromotionsPath}/{id}", ct);

    public Task<PromotionDto> CreatePromotionAsync(PromotionDefinitionDto definition, CancellationToken ct = default)
        => PostAsync<PromotionDto>(PromotionsPath, definition, ct);

    public Task<PromotionDto> UpdatePromotionAsync(Guid id, PromotionDefinitionDto definition, CancellationToken ct = default)
        => PutAsync<PromotionDto>($"{PromotionsPath}/{id}", definition, ct);

    /// <summary>DELETE archives the promotion on the server (history is kept).</summary>
    public async Task ArchivePromotionAsync(Guid id, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"{PromotionsPath}/{id}", ct: ct).ConfigureAwait(false);
    }

    public Task<PromotionDto> SetPromotionActiveAsync(Guid id, bool active, CancellationToken ct = default)
        => PostAsync<PromotionDto>($"{PromotionsPath}/{id}/{(active ? "activate" : "deactivate")}", new { }, ct);

    public Task<PromotionDto> CopyPromotionAsync(Guid id, CancellationToken ct = default)
        => PostAsync<PromotionDto>($"{PromotionsPath}/{id}/copy", new { }, ct);

    public async Task<IReadOnlyList<PromotionTemplateDto>> GetPromotionTemplatesAsync(CancellationToken ct = default)
        => await GetAsync<List<PromotionTemplateDto>>(PromotionsPath + "/templates", ct).ConfigureAwait(false);

    public Task<PromotionSettingsDto> GetPromotionSettingsAsync(CancellationToken ct = default)
        => GetAsync<PromotionSettingsDto>(PromotionsPath + "/settings", ct);

    public Task<PromotionSettingsDto> UpdatePromotionSettingsAsync(PromotionSettingsDto settings, CancellationToken ct = default)
        => PutAsync<PromotionSettingsDto>(PromotionsPath + "/settings", settings, ct);

    public Task<PromotionPreviewDto> PreviewPromotionsAsync(PromotionPreviewRequest request, CancellationToken ct = default)
        => PostAsync<PromotionPreviewDto>(PromotionsPath + "/preview", request, ct);

    // ---------------- menu board (server group "/menu-board") ----------------
    private const string MenuBoardPath = "/menu-board";

    public Task<MenuBoardStateDto> GetMenuBoardStateAsync(CancellationToken ct = default)
        => GetAsync<MenuBoardStateDto>(MenuBoardPath + "/state", ct);

    public Task<MenuBoardScreenDto> ClaimMenuBoardScreenAsync(MenuBoardClaimRequest r, CancellationToken ct = default)
        => PostAsync<MenuBoardScreenDto>(MenuBoardPath + "/screens/claim", r, ct);

    public Task<MenuBoardScreenDto> UpdateMenuBoardScreenAsync(Guid id, MenuBoardScreenRequest r, CancellationToken ct = default)
        => PutAsync<MenuBoardScreenDto>($"{MenuBoardPath}/screens/{id}", r, ct);

    public async Task DeleteMenuBoardScreenAsync(Guid id, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"{MenuBoardPath}/screens/{id}", ct: ct).ConfigureAwait(false);
    }

    public Task<MenuBoardPlaylistDto> SaveMenuBoardPlaylistAsync(MenuBoardPlaylistDto p, CancellationToken ct = default)
        => PutAsync<MenuBoardPlaylistDto>($"{MenuBoardPath}/playlists/{p.Id}", p, ct);

    public async Task DeleteMenuBoardPlaylistAsync(Guid id, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"{MenuBoardPath}/playlists/{id}", ct: ct).ConfigureAwait(false);
    }

    public Task<MenuBoardScheduleDto> SaveMenuBoardScheduleAsync(MenuBoardScheduleDto s, CancellationToken ct = default)
        => PutAsync<MenuBoardScheduleDto>($"{MenuBoardPath}/schedules/{s.Id}", s, ct);

    public async Task DeleteMenuBoardScheduleAsync(Guid id, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"{MenuBoardPath}/schedules/{id}", ct: ct).ConfigureAwait(false);
    }

    public Task<MenuBoardGroupDto> SaveMenuBoardGroupAsync(MenuBoardGroupDto g, CancellationToken ct = default)
        => PutAsync<MenuBoardGroupDto>($"{MenuBoardPath}/groups/{g.Id}", g, ct);

    public async Task DeleteMenuBoardGroupAsync(Guid id, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"{MenuBoardPath}/groups/{id}", ct: ct).ConfigureAwait(false);
    }

    public Task<MenuBoardMediaDto> UploadMenuBoardMediaAsync(byte[] bytes, string fileName, string contentType, CancellationToken ct = default)
        => UploadMenuBoardContentAsync(new ByteArrayContent(bytes), fileName, contentType, null, ct);

    /// <summary>Streams a local file (large videos) as the upload body.</summary>
    public async Task<MenuBoardMediaDto> UploadMenuBoardFileAsync(string path, string fileName, string contentType, string? posterId, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        return await UploadMenuBoardContentAsync(new StreamContent(stream, 64 * 1024), fileName, contentType, posterId, ct).ConfigureAwait(false);
    }

    private async Task<MenuBoardMediaDto> UploadMenuBoardContentAsync(HttpContent content, string fileName, string contentType, string? posterId, CancellationToken ct)
    {
        content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        using var response = await SendCoreAsync(HttpMethod.Post,
            MenuBoardPath + "/media" + Query(("fileName", System.IO.Path.GetFileName(fileName)), ("posterId", posterId)),
            timeout: MediaTimeout, configure: req => req.Content = content, ct: ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<MenuBoardMediaDto>(PosJson.Options, ct).ConfigureAwait(false)
               ?? throw new ApiException(response.StatusCode, "empty_response", "Boş medya yanıtı.");
    }

    public Task<byte[]?> GetMenuBoardMediaFileAsync(string file, CancellationToken ct = default)
        => GetBytesOrNullAsync($"{MenuBoardPath}/media/{Uri.EscapeDataString(file)}", ct);

    public async Task DeleteMenuBoardMediaAsync(string id, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"{MenuBoardPath}/media/{Uri.EscapeDataString(id)}", ct: ct).ConfigureAwait(false);
    }

    public Task<MenuBoardPreviewDto> CreateMenuBoardPreviewAsync(Guid? screenId, Guid? playlistId, CancellationToken ct = default)
        => PostAsync<MenuBoardPreviewDto>(MenuBoardPath + "/preview" + Query(("screenId", screenId?.ToString()), ("playlistId", playlistId?.ToString())), new { }, ct);
}
