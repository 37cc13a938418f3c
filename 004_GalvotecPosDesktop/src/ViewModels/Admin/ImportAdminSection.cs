using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>One selectable dataset on the import screen.</summary>
public sealed record ImportKindChoice(ImportKind Kind, string Text);

/// <summary>One preview row as the grid shows it — flattened from
/// <see cref="ImportRowDto"/> so the View doesn't have to interpret
/// the enum or join lists itself.</summary>
public sealed record ImportRowView(ImportRowDto Dto)
{
    /// <summary>
    /// Any action outside Add, Update and Unchanged shows as the error text, so an unknown enum
    /// value is labelled as an error rather than throwing.
    /// </summary>
    public string ActionText => Dto.Action switch
    {
        ImportRowAction.Add => Strings.ImportRowAction_Add,
        ImportRowAction.Update => Strings.ImportRowAction_Update,
        ImportRowAction.Unchanged => Strings.ImportRowAction_Unchanged,
        _ => Strings.ImportRowAction_Error,
    };

    /// <summary>
    /// Drives both the Detail choice below and the errors-only filter, so error rows show their
    /// Errors list and nothing else.
    /// </summary>
    public bool IsError => Dto.Action == ImportRowAction.Error;

    // Both lists joined with a separator — showing only Summary
    // would hide the warnings.
    public string Detail => IsError
        ? string.Join(" · ", Dto.Errors)
        : string.Join(" · ", new[] { Dto.Summary }.Concat(Dto.Warnings)
            .Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>
/// Bulk data import. Products, stock items and recipes go through the
/// same preview-then-confirm flow. Products need ProductManage; stock
/// items and recipes need StockRead, and importing them also needs the
/// ExcelImport license module.
///
/// Selecting a different dataset clears the preview, so a file previewed
/// as one dataset is never applied as another.
/// </summary>
public sealed partial class ImportAdminSection : AdminSection
{
    private byte[]? _file;
    private string? _fileName;
    private int _kindVersion;

    public ImportAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Imp_Title, "\uE8B5", ctx, run)
    {
        // Only datasets the session may touch are listed; a session with neither permission gets
        // an empty list and a null Kind, which every command checks before doing anything.
        var kinds = new List<ImportKindChoice>();
        if (ctx.Session.Has(Permission.ManageMenu))
            kinds.Add(new(ImportKind.Products, Strings.ImportKind_Products));
        if (ctx.Session.Has(Permission.StockManage))
        {
            kinds.Add(new(ImportKind.StockItems, Strings.ImportKind_StockItems));
            kinds.Add(new(ImportKind.Recipes, Strings.ImportKind_Recipes));
        }
        Kinds = kinds;
        // Set through the field, so OnKindChanged does not run here; nothing has been previewed
        // yet, so there is nothing to clear.
        _kind = kinds.FirstOrDefault();
    }

    public IReadOnlyList<ImportKindChoice> Kinds { get; }

    public ObservableCollection<ImportRowView> Rows { get; } = [];

    public bool HasPreview => Preview is not null;

    /// <summary>Uygula enabled?</summary>
    public bool CanApply
    {
        get
        {
            var p = Preview;
            // A preview made only of unchanged or error rows has nothing to write, so the button
            // stays off even when the file previewed cleanly.
            return p is not null && p.AddCount + p.UpdateCount > 0
                && CanWrite && !KindLocked;
        }
    }

    /// <summary>Non-Products import is a licensed module — without it
    /// the page stays navigable but the dataset is locked.</summary>
    public bool KindLocked => Kind is { Kind: not ImportKind.Products } && License?.HasModule(LicensedModule.Inventory) == false;

    public IReadOnlyList<string> Notes => Preview is null ? Array.Empty<string>()
        : [.. Preview.Notes.Concat(Preview.Warnings)];

    /// <summary>
    /// CanApply and KindLocked read the license, so both must be raised again whenever it changes,
    /// or the button state goes stale.
    /// </summary>
    internal override void RaiseLicenseChanged()
    {
        base.RaiseLicenseChanged();
        OnPropertyChanged(nameof(KindLocked));
        OnPropertyChanged(nameof(CanApply));
    }

    private void ClearPreview()
    {
        // File bytes, name and preview are cleared together, because ApplyAsync refuses to run
        // unless all three are set.
        _file = null;
        _fileName = null;
        Preview = null;
    }

    [RelayCommand]
    private async Task DownloadTemplateAsync()
    {
        if (Kind is not { } k) return;
        var suggested = k.Kind switch
        {
            ImportKind.Products => "galvotec-urunler-sablon.csv",
            ImportKind.StockItems => "galvotec-stok-kalemleri-sablon.csv",
            _ => "galvotec-receteler-sablon.csv",
        };

        var path = await Ctx.Dialogs.PickSaveFileAsync(suggested, "CSV (*.csv)|*.csv");
        if (path is null) return;
        if (await Run(async ct =>
        {
            var bytes = await Ctx.Api.GetImportTemplateAsync(k.Kind, ct);
            await File.WriteAllBytesAsync(path, bytes, ct);
        }))
            Message = string.Format(Strings.Imp_TemplateSaved, Path.GetFileName(path));
    }

    [RelayCommand]
    private async Task PickFileAsync()
    {
        if (Kind is not { } k) return;
        var path = await Ctx.Dialogs.PickOpenFileAsync(Strings.Imp_FileFilter);
        if (path is null) return;

        var info = new FileInfo(path);
        // Capture before the await — a dataset switch during the
        // read must not pair this file with the new kind.
        var kind = k.Kind;
        var name = info.Name;
        byte[]? bytes = null;
        var tooLarge = false;
        if (!await Run(async ct =>
        {
            // Files over 512 KB (524,288 bytes) are rejected locally before reading or sending
            // them to the server.
            if (info.Length > 512 * 1024) { tooLarge = true; return; }
            bytes = await File.ReadAllBytesAsync(path, ct);
        })) return;
        if (tooLarge)
        {
            Message = Strings.Imp_FileTooLarge;
            return;
        }
        if (bytes is null || Kind?.Kind != kind) return;
        await PreviewBytesAsync(kind, name, bytes);
    }

    /// <summary>Preview <paramref name="bytes"/> — the file-picker
    /// handler, and the test seam (no dialog to drive in a
    /// ViewModel test).</summary>
    internal async Task PreviewBytesAsync(ImportKind kind, string fileName, byte[] bytes)
    {
        // Nothing is stored until the preview call succeeds, so a failed preview leaves the
        // earlier file and preview in place.
        ImportPreviewDto? preview = null;
        var version = _kindVersion;
        if (!await Run(async ct =>
            preview = await Ctx.Api.PreviewImportAsync(kind, Request(fileName, bytes), ct)))
            return;
        // A dataset switch while the call was in flight discards this preview.
        if (version != _kindVersion) return;

        // The exact bytes previewed are kept and sent again on apply, so the server hashes the
        // same content it showed.
        _file = bytes;
        _fileName = fileName;
        Preview = preview;
        Message = null;
    }

    private static ImportFileRequest Request(string fileName, byte[] bytes, string? sha = null,
        bool skip = false) => new()
    {
        FileName = fileName,
        ContentBase64 = Convert.ToBase64String(bytes),
        ExpectedSha256 = sha,
        SkipErrors = skip,
    };

    [RelayCommand]
    private async Task ApplyAsync()
    {
        var p = Preview;
        // Kind is read again here, but switching dataset clears the preview, so a preview from one
        // kind never reaches this point under another.
        if (p is null || _file is null || _fileName is null || Kind is not { } k) return;

        if (!CanWrite)
        {
            Message = Strings.Lic_ReadOnly;
            return;
        }
        if (p.AddCount + p.UpdateCount == 0)
        {
            Message = Strings.Imp_NothingToApply;
            return;
        }

        bool skip;
        // With error rows present, the user confirms skipping them and SkipErrors is sent as true;
        // with none, a plain add/update count confirm is shown.
        if (p.ErrorCount > 0)
        {
            if (!await Ctx.Dialogs.ConfirmAsync(Strings.Imp_Title,
                string.Format(Strings.Imp_ConfirmSkip, p.ErrorCount), Strings.Imp_Apply,
                Strings.Common_Cancel)) return;
            skip = true;
        }
        else
        {
            if (!await Ctx.Dialogs.ConfirmAsync(Strings.Imp_Title,
                string.Format(Strings.Imp_Confirm, p.AddCount, p.UpdateCount), Strings.Imp_Apply,
                Strings.Common_Cancel)) return;
            skip = false;
        }

        ImportResultDto? result = null;
        // The preview's Sha256 goes back as ExpectedSha256, tying this apply to the previewed
        // content.
        if (!await Run(async ct =>
            result = await Ctx.Api.ApplyImportAsync(k.Kind,
                Request(_fileName, _file, p.Sha256, skip), ct))) return;
        if (result is null) return;

        // Applied once — the file must be opened again to import it
        // again; nobody wants a "write same rows a second time" button
        // once a file's already done.
        ClearPreview();
        Message = string.Format(Strings.Imp_Done, result.Added, result.Updated,
            result.Unchanged, result.Skipped);
    }

    [ObservableProperty]
    private ImportKindChoice? _kind;

    partial void OnKindChanged(ImportKindChoice? value)
    {
        // A dataset switch drops the loaded file, so the new kind starts with no preview.
        _kindVersion++;
        ClearPreview();
        OnPropertyChanged(nameof(KindLocked));
    }

    /// <summary>Preview → Uygula. The preview's SHA is sent back with
    /// the apply request to tie the two together.</summary>
    [ObservableProperty]
    private ImportPreviewDto? _preview;

    /// <summary>Counts sentence, prewritten for the view.</summary>
    [ObservableProperty]
    private string? _summaryText;

    [ObservableProperty]
    private bool _showErrorsOnly;

    partial void OnPreviewChanged(ImportPreviewDto? value)
    {
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(Notes));
        Rows.Clear();
        // Rows were already cleared above, so a null preview leaves an empty grid and no summary.
        if (value is null) { SummaryText = null; return; }
        // The filter is applied while building Rows, so toggling it rebuilds from the preview
        // below rather than filtering the view.
        foreach (var r in value.Rows
            .Where(r => !ShowErrorsOnly || r.Action == ImportRowAction.Error))
            Rows.Add(new(r));
        SummaryText = string.Format(Strings.Imp_Summary, value.TotalRows, value.AddCount,
            value.UpdateCount, value.UnchangedCount, value.ErrorCount);
    }

    /// <summary>
    /// Re-running the preview handler rebuilds Rows with the new filter and raises the dependent
    /// properties again.
    /// </summary>
    partial void OnShowErrorsOnlyChanged(bool value) => OnPreviewChanged(Preview);
}
