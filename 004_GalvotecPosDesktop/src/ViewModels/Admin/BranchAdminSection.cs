/*
 * Loads, edits and saves the branch profile, imports a menu package file or pasted text, and
 * builds and saves the branch report envelope. It also shows a cloud strip with sync status and a
 * pending package fetched from the cloud. Every server call goes through Ctx.Api, most of them
 * inside the base Run wrapper, which returns false when the work did not succeed. Access flags
 * from BranchAccess gate each action. Manual import runs in a fixed order: LoadPackage parses
 * locally, DryRunAsync gets a server preview, and ApplyAsync commits only after that preview
 * exists and the user confirms. A pending cloud package is applied only through an explicit
 * confirm dialog.
 */
using System.IO;
using System.Text.RegularExpressions;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Şube modülü. Merkezin ürettiği MENÜ PAKETİ (<c>Galvotec Menü Paketi</c> dosyası)
/// İÇE ALINIR ve şube RAPORU (zarf) ÜRETİLİR.
/// </summary>
public sealed partial class BranchAdminSection : AdminSection
{
    public BranchAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Branch_Title, "\uE731", ctx, run)
    {
    }

    /// <summary>
    /// Computed again on every read from the session and license, falling back to a
    /// LoadPackage-free new LicenseState when License is null. Every Can* and IsLocked getter
    /// therefore reflects current state, but the UI only sees changes when RaiseAccess fires.
    /// </summary>
    private BranchAccess Access => BranchAccess.From(Ctx.Session, License ?? new LicenseState(Ctx.Ui));

    [ObservableProperty] private bool _showReportTab;

    public bool IsLocked => Access.Locked;
    public bool CanEditProfile => Access.CanEditProfile;
    public bool CanImport => Access.CanImportMenu;
    public bool CanExport => Access.CanExportReport;

    /// <summary>
    /// True only when a package is parsed, a dry-run preview exists for it, and the license allows
    /// import. LoadPackage clears Preview, so a new package always needs a fresh dry run.
    /// </summary>
    public bool CanApply => Preview is not null && Package is not null && CanImport;

    /// <summary>
    /// Also false when import is not allowed, so the package panel hides even if a package was
    /// parsed earlier.
    /// </summary>
    public bool HasPackage => Package is not null && CanImport;

    public bool HasReport => Report is not null;

    [ObservableProperty] private BranchProfileDto? _profile;

    [ObservableProperty] private string _branchCode = string.Empty;
    [ObservableProperty] private string _branchName = string.Empty;
    [ObservableProperty] private string? _headOfficeName;

    public override bool MenuLocked => IsLocked;

    [ObservableProperty] private IReadOnlyList<InfoRow> _profileRows = [];
    [ObservableProperty] private IReadOnlyList<InfoRow> _packageRows = [];

    [ObservableProperty] private string? _packageText;
    [ObservableProperty] private string? _packageFile;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(HasPackage))]
    private MenuPackageInfo? _package;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    private MenuPackageImportResultDto? _preview;

    [ObservableProperty] private IReadOnlyList<ImportPreviewRow> _previewRows = [];
    [ObservableProperty] private string? _previewSummary;
    [ObservableProperty] private string? _packageError;

    [ObservableProperty] private IReadOnlyList<MenuPackageImportDto> _imports = [];

    [ObservableProperty] private DateTime? _reportDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport))]
    private BranchReportPackageDto? _report;

    [ObservableProperty] private IReadOnlyList<InfoRow> _reportRows = [];

    // Zarfın buluttan alınmış, uygulanmaya hazır durumu. Kullanıcı KENDİ ONAYINDA
    // uygular (sessiz uygulama yok).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplyPending))]
    private PendingMenuPackageDto? _pending;

    [ObservableProperty] private string? _pendingInfo;
    [ObservableProperty] private string? _pendingSummary;
    [ObservableProperty] private string? _pendingError;
    [ObservableProperty] private string? _pendingNote;
    [ObservableProperty] private string? _pendingTargets;
    [ObservableProperty] private IReadOnlyList<ImportPreviewRow> _pendingRows = [];

    [ObservableProperty] private BranchSyncStatusDto? _sync;
    [ObservableProperty] private IReadOnlyList<InfoRow> _syncRows = [];

    internal override void RaiseLicenseChanged()
    {
        // Runs the base notification first, then re-announces the access-derived properties,
        // because they have no backing fields of their own.
        base.RaiseLicenseChanged();
        RaiseAccess();
    }

    /// <summary>
    /// These getters are computed from Access, so without these explicit notifications bound
    /// controls would keep stale enabled or locked states.
    /// </summary>
    internal void RaiseAccess()
    {
        foreach (var name in new[]
                 {
                     nameof(IsLocked), nameof(CanEditProfile), nameof(CanImport), nameof(CanExport), nameof(CanApply),
                     nameof(CanApplyPending),
                 })
            OnPropertyChanged(name);
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Announced before the lock check so a locked section shows as locked without any API
        // call.
        RaiseAccess();
        if (IsLocked) return;
        // The profile is loaded before anything else, because LoadPackage compares package
        // versions against Profile.LastMenuVersion.
        ApplyProfile(await Ctx.Api.GetBranchProfileAsync(ct));
        // Requests the import history with a limit argument of 20; ApplyAsync and
        // ApplyPendingPackageAsync reload it with the same argument.
        Imports = await Ctx.Api.GetMenuPackageImportsAsync(20, ct);
        await LoadCloudAsync(ct);
    }

    private async Task LoadCloudAsync(CancellationToken ct)
    {
        try
        {
            // 404 (ör. branch/v1 rotaları kurulu olmayan eski sunucu) SADECE bu
            // şeridin gizlenmesidir — Paketler şeridi etkilenmez.
            ApplyPending(await Ctx.Api.GetPendingMenuPackageAsync(ct));
            // Sits inside the same try, so a 404 on the pending call also skips the sync call and
            // leaves both strips unchanged.
            ApplySync(await Ctx.Api.GetBranchSyncAsync(ct));
        }
        catch (ApiException a) when (a.IsNotFound)
        {
        }
    }

    /// <summary>
    /// Zarfın önizlemesi de bu şeritte gösterilir: kullanıcı APPLY ETMEDEN yutma ne
    /// getireceğini burada görür; önizleme kurulamadıysa nedeni söylenir.
    /// </summary>
    internal void ApplyPending(PendingMenuPackageDto? p)
    {
        // A null package resets every pending text and row, so nothing from an earlier package
        // stays on screen.
        Pending = p;
        if (p is null)
        {
            PendingInfo = PendingSummary = PendingError = PendingNote = PendingTargets = null;
            PendingRows = [];
            return;
        }

        // Whitespace-only notes become null; other notes are trimmed before formatting.
        PendingNote = string.IsNullOrWhiteSpace(p.Note) ? null : string.Format(Strings.Br_PendingNote, p.Note.Trim());
        // Three cases: null codes give no targets line, an empty list means all branches, and
        // otherwise the codes are joined, e.g. ["IST","ANK"] gives "IST, ANK".
        PendingTargets = p.BranchCodes is null ? null
            : p.BranchCodes.Count == 0 ? Strings.Br_PendingAllBranches
            : string.Format(Strings.Br_PendingTargets, string.Join(", ", p.BranchCodes));
        PendingInfo = string.Format(
            Strings.Branch_PendingInfo, p.Version, p.IssuedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish),
            p.ReceivedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish));
        // Without a server preview the rows stay empty and PreviewError explains why;
        // CanApplyPending is false in that case.
        PendingRows = p.Preview is null ? [] : MenuPackageReader.PreviewRows(p.Preview);
        PendingSummary = p.Preview is null ? null : MenuPackageReader.Summary(p.Preview);
        PendingError = p.PreviewError is null ? null : string.Format(Strings.Branch_PendingPreviewError, p.PreviewError);
    }

    /// <summary>Bulut eşitleme şeridi: açık mı, son alma ve gönderme (hata varsa hata), şube kodunun kaynağı.</summary>
    internal void ApplySync(BranchSyncStatusDto? s)
    {
        Sync = s;
        // An error text replaces the timestamp in the pull and push rows, and the third argument
        // marks the row when there is an error or sync is disabled.
        SyncRows = s is null ? [] :
        [
            new InfoRow(Strings.Branch_SyncCloud,
                s.Enabled ? Strings.Branch_SyncEnabled : string.Format(Strings.Branch_SyncDisabled, s.DisabledReason), !s.Enabled),
            new InfoRow(Strings.Branch_SyncLastPull,
                s.LastPullError ?? (s.LastPullAt is null ? Strings.Branch_SyncNone : SyncStamp(s.LastPullAt)), s.LastPullError is not null),
            new InfoRow(Strings.Branch_SyncLastPush,
                s.LastPushError ?? (s.LastPushAt is null ? Strings.Branch_SyncNone : SyncStamp(s.LastPushAt)), s.LastPushError is not null),
            new InfoRow(Strings.Branch_SyncCodeSource,
                s.BranchCode + " · " + (s.CodeIsAutomatic ? Strings.Branch_SyncCodeAuto : Strings.Branch_SyncCodeManual)),
        ];
    }

    /// <summary>
    /// Copies the server profile into the editable fields and rebuilds the read-only rows; it also
    /// runs after each save, import and pending apply.
    /// </summary>
    internal void ApplyProfile(BranchProfileDto p)
    {
        Profile = p;
        BranchCode = p.BranchCode;
        BranchName = p.BranchName;
        HeadOfficeName = p.HeadOfficeName;
        ProfileRows =
        [
            new InfoRow(Strings.Branch_Tenant, p.TenantId?.ToString() ?? "—"),
            new InfoRow(Strings.Branch_Location, p.LocationId?.ToString() ?? "—"),
            new InfoRow(Strings.Branch_MenuVersion,
                p.LastMenuVersion == 0 ? Strings.Branch_NoMenuYet : $"{p.LastMenuVersion.ToString(Money.Turkish)} · {Stamp(p.LastMenuImportedAt)}"),
            new InfoRow(Strings.Branch_LastReport,
                p.LastReportDate is { } d ? $"{d:dd.MM.yyyy} · {Stamp(p.LastReportExportedAt)}" : "—"),
        ];
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        if (!CanEditProfile)
        {
            Message = Strings.Lic_ReadOnly;
            return;
        }
        // Normalised before validation, so " ist-01 " becomes "IST-01". The bound BranchCode keeps
        // the raw text until ApplyProfile writes back the server value.
        var code = BranchCode.Trim().ToUpperInvariant();
        // Allows 2 to 20 characters: the first must be a letter or digit, and the rest may also
        // contain hyphens. "IST-01" passes; "A" (too short) and "-A1" fail.
        if (!Regex.IsMatch(code, "^[A-Z0-9][A-Z0-9-]{1,19}$"))
        {
            Message = Strings.Branch_CodeInvalid;
            return;
        }
        if (string.IsNullOrWhiteSpace(BranchName))
        {
            Message = Strings.Stk_NameRequired;
            return;
        }
        var req = new BranchProfileRequest
        {
            BranchCode = code,
            BranchName = BranchName.Trim(),
            HeadOfficeName = string.IsNullOrWhiteSpace(HeadOfficeName) ? null : HeadOfficeName.Trim(),
        };
        // The saved profile returned by the server replaces local fields, and Saved runs only when
        // Run reports success.
        if (await Run(async ct => ApplyProfile(await Ctx.Api.SaveBranchProfileAsync(req, ct))))
            Saved();
    }

    // ----- Paket içe alma

    [RelayCommand]
    private async Task PickPackageAsync()
    {
        var path = await Ctx.Dialogs.PickOpenFileAsync(Strings.Branch_PkgFilter);
        // A cancelled dialog changes nothing.
        if (path is null) return;
        string text;
        // On read failure only PackageError is set, and any package loaded earlier stays in place.
        try { text = await File.ReadAllTextAsync(path); }
        catch (IOException) { PackageError = Strings.Branch_PkgUnreadable; return; }
        catch (UnauthorizedAccessException) { PackageError = Strings.Branch_PkgUnreadable; return; }
        // The file name is stored before parsing, so it is shown even if LoadPackage then rejects
        // the text.
        PackageFile = Path.GetFileName(path);
        LoadPackage(text);
    }

    [RelayCommand]
    private void ReadPasted() => LoadPackage(PackageText);

    internal void LoadPackage(string? text)
    {
        // The preview is cleared before parsing, so a dry run of a previous package can never
        // enable Apply for this one.
        Preview = null;
        PreviewRows = [];
        PreviewSummary = null;
        Package = MenuPackageReader.TryRead(text, out var error);
        PackageError = error;
        var p = Package;
        if (p is null)
        {
            PackageRows = [];
            return;
        }
        // Only successfully parsed text is copied into PackageText; a file's contents therefore
        // appear in the paste box, and failed input is left as typed.
        PackageText = text;
        // "Older" includes equal versions: with LastMenuVersion 5, a package of version 5 or 4 is
        // flagged. With no profile loaded, nothing is flagged.
        var older = Profile is not null && p.Version <= Profile.LastMenuVersion;
        PackageRows =
        [
            new InfoRow(Strings.Branch_PkgVersion,
                p.Version.ToString(Money.Turkish) + (Profile is null ? string.Empty : string.Format(Strings.Branch_PkgCurrent, Profile.LastMenuVersion)),
                older),
            new InfoRow(Strings.Branch_PkgIssued, p.IssuedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish)),
            new InfoRow(Strings.Branch_PkgNote, p.Note ?? "—"),
            new InfoRow(Strings.Branch_PkgTargets, p.BranchCodes.Count == 0 ? Strings.Branch_PkgAllBranches : string.Join(", ", p.BranchCodes)),
            new InfoRow(Strings.Branch_PkgContent,
                string.Format(Strings.Branch_PkgContentText, p.CategoryCount, p.ProductCount, p.ModifierGroupCount, p.PriceOverrideCount)),
            new InfoRow(Strings.Branch_PkgKey, p.Envelope.Kid),
        ];
        // The warning overwrites PackageError, but the package stays loaded and can still be
        // dry-run and applied.
        if (older) PackageError = Strings.Branch_PkgOlderWarning;
    }

    [RelayCommand]
    private async Task DryRunAsync()
    {
        var p = Package;
        // The Package reference is captured first, so the envelope sent is the one that was loaded
        // when the command started.
        if (p is null || !CanImport) return;
        MenuPackageImportResultDto? result = null;
        // The result is set inside the closure. State is updated only when Run succeeds and a
        // result came back, so a failed dry run leaves the old preview cleared.
        if (!await Run(async ct => result = await Ctx.Api.ImportMenuPackageAsync(
            new ImportMenuPackageRequest { Package = p.Envelope, DryRun = true }, ct)) || result is null) return;
        Preview = result;
        PreviewRows = MenuPackageReader.PreviewRows(result);
        PreviewSummary = MenuPackageReader.Summary(result);
        PackageError = null;
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        var p = Package;
        // A completed dry run is required; the confirm text reuses the dry-run summary so the user
        // sees the counts before committing.
        if (p is null || Preview is null || !CanImport) return;
        if (!await Ctx.Dialogs.ConfirmAsync(
                Strings.Branch_ApplyTitle, string.Format(Strings.Branch_ApplyConfirm, p.Version, MenuPackageReader.Summary(Preview)),
                Strings.Branch_Apply))
            return;
        MenuPackageImportResultDto? result = null;
        if (!await Run(async ct =>
            {
                // DryRun false commits the import. The profile and history are reloaded in the
                // same Run, so the new menu version and history entry appear together.
                result = await Ctx.Api.ImportMenuPackageAsync(
                    new ImportMenuPackageRequest { Package = p.Envelope, DryRun = false }, ct);
                ApplyProfile(await Ctx.Api.GetBranchProfileAsync(ct));
                Imports = await Ctx.Api.GetMenuPackageImportsAsync(20, ct);
            }) || result is null) return;
        Message = string.Format(Strings.Branch_Applied, result.Version, MenuPackageReader.Summary(result));
        // After success all package and preview state is emptied, which turns CanApply and
        // HasPackage false and blanks the import form.
        Package = null;
        Preview = null;
        PreviewRows = [];
        PackageRows = [];
        PackageText = null;
        PackageFile = null;
        PreviewSummary = null;
    }

    // ----- Bulut katmanı

    public bool CanApplyPending => Pending is { Preview: not null } && CanImport;

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // Şimdi eşitle ve buluttaki (bekleyen) paketi sor. Bekleyen paketi
        // UYGULAMAZ — o ayrıca ve kullanıcı onayıyla yapılır.
        if (IsLocked) return;
        // Sync status is refreshed before the pending package is asked for. The success message
        // appears only if both calls succeed inside Run.
        if (await Run(async ct =>
        {
            ApplySync(await Ctx.Api.SyncBranchNowAsync(ct));
            ApplyPending(await Ctx.Api.GetPendingMenuPackageAsync(ct));
        })) Message = Strings.Branch_SyncDone;
    }

    [RelayCommand]
    private async Task ApplyPendingPackageAsync()
    {
        // Binds the preview in the pattern itself, so the confirm summary and the apply both refer
        // to the same pending state read at the start.
        if (Pending is not { Preview: { } preview } p || !CanImport) return;

        // AÇIK kullanıcı adımı — sessiz uygulama YOK. Özet, içe alma sekmesindeki
        // onayla AYNI biçimde basılır.
        if (!await Ctx.Dialogs.ConfirmAsync(
                Strings.Branch_ApplyTitle,
                string.Format(Strings.Branch_ApplyConfirm, p.Version, MenuPackageReader.Summary(preview)),
                Strings.Branch_Apply))
            return;

        MenuPackageImportResultDto? result = null;
        if (!await Run(async ct =>
        {
            // The server applies the package it holds; no envelope is sent from here. The four
            // reloads after it refresh the profile, history, pending strip and sync rows in that
            // order.
            result = await Ctx.Api.ApplyPendingMenuPackageAsync(ct);
            ApplyProfile(await Ctx.Api.GetBranchProfileAsync(ct));
            Imports = await Ctx.Api.GetMenuPackageImportsAsync(20, ct);
            ApplyPending(await Ctx.Api.GetPendingMenuPackageAsync(ct));
            ApplySync(await Ctx.Api.GetBranchSyncAsync(ct));
        }) || result is null) return;
        // The version shown comes from the server result, not from the pending DTO.
        Message = string.Format(Strings.Branch_Applied, result.Version, MenuPackageReader.Summary(result));
    }

    [RelayCommand]
    private async Task DismissPendingPackageAsync()
    {
        if (Pending is not { } p) return;
        if (!await Ctx.Dialogs.ConfirmAsync(
                Strings.Branch_PendingTitle, string.Format(Strings.Branch_PendingDismissConfirm, p.Version),
                Strings.Branch_PendingDismiss))
            return;
        if (await Run(async ct =>
        {
            // Pending state is cleared locally instead of being fetched again, and only sync
            // status is re-read afterwards.
            await Ctx.Api.DismissPendingMenuPackageAsync(ct);
            ApplyPending(null);
            ApplySync(await Ctx.Api.GetBranchSyncAsync(ct));
        })) Message = Strings.Branch_PendingDismissed;
    }

    // ----- Rapor zarfı

    [RelayCommand]
    private async Task CreateReportAsync()
    {
        if (!CanExport) return;
        // A null date sends a null BusinessDate; a chosen date loses its time part through
        // DateOnly.FromDateTime.
        DateOnly? date = ReportDate is { } d ? DateOnly.FromDateTime(d) : null;
        BranchReportPackageDto? report = null;
        if (!await Run(async ct =>
            report = await Ctx.Api.CreateBranchReportPackageAsync(
                new ExportBranchReportRequest { BusinessDate = date }, ct)) || report is null) return;
        // The rows below read the payload of the envelope the server returned; SaveReportAsync
        // later writes that same envelope to disk.
        Report = report;
        var b = report.Payload;
        // The third argument on the date row marks an open day.
        ReportRows =
        [
            // Seçilen gün AÇIK olabilir ("şu ana kadar").
            new InfoRow(Strings.Branch_RptDate,
                $"{b.BusinessDate:dd.MM.yyyy} · {(b.IsDayClosed ? Strings.Branch_RptClosed : Strings.Branch_RptLive)}",
                !b.IsDayClosed),
            new InfoRow(Strings.Branch_RptSales,
                string.Format(Strings.Branch_RptSalesText, b.Sales.ClosedOrderCount,
                    Money.Format(b.Sales.NetSales, "TRY"), Money.Format(b.Sales.TaxTotal, "TRY"))),
            new InfoRow(Strings.Branch_RptProducts, b.Products.Count.ToString(Money.Turkish)),
            new InfoRow(Strings.Branch_RptStock,
                string.Format(Strings.Branch_RptStockText, Money.Format(b.Stock.SalesCost, "TRY"),
                    Money.Format(b.Stock.WasteCost, "TRY"), Money.Format(b.Stock.ClosingStockValue, "TRY"))),
            new InfoRow(Strings.Branch_RptTransfers, b.OutgoingTransfers.Count.ToString(Money.Turkish)),
            new InfoRow(Strings.Branch_RptMac, report.Envelope.Mac.Length > 16 ? report.Envelope.Mac[..16] + '…' : report.Envelope.Mac),
        ];
        // The profile record is updated locally with a copy instead of being reloaded from the
        // server, and the export time uses this machine's clock. It stays null if no profile was
        // loaded.
        Profile = Profile is null
            ? null
            : Profile with { LastReportDate = b.BusinessDate, LastReportExportedAt = DateTimeOffset.Now };
    }

    [RelayCommand]
    private async Task SaveReportAsync()
    {
        if (Report is not { } r) return;
        // Built from the envelope's branch code and business date, e.g. "IST-01-rapor-" followed
        // by the yyyy-MM-dd date and ".json".
        var name = $"{r.Envelope.BranchCode}-rapor-{r.Payload.BusinessDate:yyyy-MM-dd}.json";
        var path = await Ctx.Dialogs.PickSaveFileAsync(name, Strings.Branch_PkgFilter);
        if (path is null) return;
        try
        {
            // Only the envelope is written, as indented JSON, overwriting any file chosen at that
            // path.
            await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(
                r.Envelope, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Message = string.Format(Strings.Branch_ReportSaved, Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = string.Format(Strings.Stk_ExportFailed, ex.Message);
        }
    }

    /// <summary>
    /// Null gives "—"; otherwise local time in dd.MM.yyyy HH:mm format with the Turkish culture
    /// from Money.
    /// </summary>
    internal static string Stamp(DateTimeOffset? d) =>
        d is { } t ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish) : "—";

    /// <summary>
    /// Same format as Stamp, used only for the sync rows.
    /// </summary>
    internal static string SyncStamp(DateTimeOffset? d) =>
        d is { } t ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish) : "—";
}
