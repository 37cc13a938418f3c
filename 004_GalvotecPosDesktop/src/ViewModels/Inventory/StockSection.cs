/*
 * Serves as the base for one stock-management section: it stores the section's kind, name, glyph
 * and the shared context, and tracks the section's load and access state. InventoryViewModel sets
 * access through Apply and triggers loading through EnsureLoadedAsync and ReloadAsync. A load runs
 * inside the page's Run wrapper, loads the shared catalog first and then the section's own data
 * via LoadAsync. Subclasses report results through Info, Error or Saved, and can write a table to
 * CSV or Excel XML with ExportAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Ein Abschnitt der Lagerverwaltung mit seinem Lade-Zustand. Jeder Abschnitt lädt sein Raster
/// einmal beim ersten Wählen; Reload (F5) holt es neu.
/// </summary>
public abstract partial class StockSection : ObservableObject
{
    protected StockSection(StockSectionKind kind, string name, string glyph, InventoryContext context)
    {
        Kind = kind;
        Name = name;
        Glyph = glyph;
        C = context;
    }

    public StockSectionKind Kind { get; }
    public string Name { get; }
    public string Glyph { get; }
    protected InventoryContext C { get; }
    protected PageContext Ctx => C.Ctx;
    /// <summary>
    /// Re-evaluated on every access, so checks inside a subclass always see current permissions.
    /// </summary>
    protected StockAccess Access => C.Access();
    protected Func<Func<CancellationToken, Task>, Task<bool>> Run => C.Run;
    public StockCatalog Catalog => C.Catalog;

    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private string _message;
    [ObservableProperty] private bool _messageIsError;

    /// <summary>
    /// Erlaubt (nach Lizenz/Paket und geladener Rolle). Nicht erlaubte Abschnitte laden ihr
    /// Raster nie (kein Datenzugriff).
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanWrite))] private bool _enabled = true;

    /// <summary>Rolle schreibt hier nicht (nur lesen).</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanWrite))] private bool _readOnly;
    /// <summary>
    /// Holds the entry's lock reason as given by the menu entry passed to Apply.
    /// </summary>
    [ObservableProperty] private string _lockReason;

    public bool CanWrite => Enabled && !ReadOnly;

    internal void Apply(StockMenuEntry entry)
    {
        Enabled = entry.Enabled;
        ReadOnly = entry.ReadOnly;
        LockReason = entry.LockReason;
        // Subclasses override OnAccessChanged to react after all three access fields have been
        // updated.
        OnAccessChanged();
    }

    protected virtual void OnAccessChanged()
    {
    }

    /// <summary>
    /// Holds the in-flight load so that concurrent callers share it, and it is cleared when that
    /// load finishes.
    /// </summary>
    private Task? _loading;

    /// <summary>Lädt das Raster genau einmal (parallele Aufrufe teilen sich das laufende Laden).</summary>
    public Task EnsureLoadedAsync() =>
        IsLoaded || !Enabled ? Task.CompletedTask : _loading ??= LoadOnceAsync();

    /// <summary>
    /// IsLoaded is set only when Run reports success, so a cancelled or failed run leaves the
    /// section unloaded and a later EnsureLoadedAsync retries it.
    /// </summary>
    private async Task LoadOnceAsync()
    {
        try
        {
            var ok = await C.Run(async ct =>
            {
                // The catalog is loaded (once) before the section's own grid.
                await Catalog.EnsureAsync(ct);
                await LoadAsync(ct);
            });
            if (ok)
            {
                IsLoaded = true;
            }
        }
        finally
        {
            _loading = null; // Fehlgeschlagenes Laden ist wiederholbar (Reload).
        }
    }

    public Task ReloadAsync()
    {
        // If a load is already running, EnsureLoadedAsync returns that task instead of starting a
        // fresh one.
        IsLoaded = false;
        return EnsureLoadedAsync();
    }

    protected abstract Task LoadAsync(CancellationToken ct);

    public virtual bool HandleText(string text) => false;

    public virtual bool HandleKey(System.Windows.Input.Key key) => false;

    protected void Info(string text)
    {
        // The error flag is set before the text, so a binding on Message sees the correct styling.
        MessageIsError = false;
        Message = text;
    }

    protected void Error(string text)
    {
        MessageIsError = true;
        Message = text;
    }

    /// <summary>
    /// Shows the save time as hours, minutes and seconds formatted with Money.Turkish.
    /// </summary>
    protected void Saved() => Info(string.Format(Strings.Admin_Saved, DateTime.Now.ToString("HH:mm:ss", Money.Turkish)));

    protected async Task ExportAsync(ExportTable table, bool excel)
    {
        // The file name comes from the table title plus today's date, with .xls for Excel and .csv
        // otherwise.
        var file = TableExporter.SafeFileName(table.Title, DateOnly.FromDateTime(DateTime.Today))
                   + (excel ? ".xls" : ".csv");
        var filter = excel ? Strings.Stk_ExcelFilter : Strings.Stk_CsvFilter;
        var path = await Ctx.Dialogs.PickSaveFileAsync(file, filter);

        // A null path means the save dialog was cancelled, so the method returns without showing a
        // message.
        if (path is null)
        {
            return;
        }

        try
        {
            // The Excel variant is XML text encoded as UTF-8 bytes, while the CSV exporter
            // supplies its bytes directly.
            var bytes = excel
                ? System.Text.Encoding.UTF8.GetBytes(TableExporter.ToExcelXml(table))
                : TableExporter.ToCsvBytes(table);
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            Info(string.Format(Strings.Stk_Exported, System.IO.Path.GetFileName(path), table.Rows.Count));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Error(string.Format(Strings.Stk_ExportFailed, ex.Message));
        }
    }
}
