/*
 * Discovers printers through the API, lists one row per found printer, sends test prints for a
 * row's current values, and adds the named rows to the saved printing settings. ScanAsync must run
 * first, because it fills Rows and each row keeps a reference back to this wizard. SaveAsync reads
 * the latest settings from the server and merges the named rows into them with Merge. The save
 * runs behind an approval, and the result is handed to the owning section, which also holds the
 * printers already saved and closes the wizard.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class PrinterWizard : ObservableObject
{
    /// <summary>
    /// _ctx supplies the API client and the approval runner, while _section supplies the saved
    /// printers and receives the close, advanced and saved callbacks.
    /// </summary>
    private readonly PageContext _ctx;
    private readonly PrintersAdminSection _section;

    public ObservableCollection<PrinterWizardRow> Rows { get; } = new();

    /// <summary>
    /// IsEmpty depends on IsScanning, so the empty state stays hidden while a scan is running.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private bool _isScanning;
    [ObservableProperty] private string? _message;

    public PrinterWizard(PageContext ctx, PrintersAdminSection section)
    {
        _ctx = ctx;
        _section = section;
    }

    /// <summary>
    /// Rows changes do not raise these two properties on their own, so NotifyRows must be called
    /// after every change to Rows.
    /// </summary>
    public bool IsEmpty => !IsScanning && Rows.Count == 0;
    public bool HasRows => Rows.Count > 0;

    /// <summary>Kayıtlı yazıcılarda ve bu taramadaki diğer satırlarda olmayan bir ad döner.</summary>
    public string UniqueName(string name, PrinterWizardRow self)
    {
        // Names are trimmed and compared case-insensitively, and the row being renamed is left out
        // so that it does not clash with itself. For example, if "Kasa" and "Kasa 2" are taken,
        // the name "Kasa" becomes "Kasa 3".
        var taken = _section.Printers
            .Select(p => p.Name.Trim())
            .Concat(Rows.Where(r => r != self).Select(r => r.Name.Trim()))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        for (var i = 2;; i++)
        {
            var next = string.Create(CultureInfo.InvariantCulture, $"{name} {i}");
            if (!taken.Contains(next)) return next;
        }
    }

    [RelayCommand]
    public async Task ScanAsync()
    {
        IsScanning = true;
        Message = null;
        // The old rows are cleared before the await, so results from an earlier scan never show
        // beside a scan that is still running.
        Rows.Clear();
        NotifyRows();
        try
        {
            var result = await _ctx.Api.ScanPrintersAsync();
            foreach (var d in result.Printers) Rows.Add(new PrinterWizardRow(this, d));
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
        finally
        {
            // The flag is reset in finally, so it is cleared even when an exception other than
            // ApiException passes through.
            IsScanning = false;
            NotifyRows();
        }
    }

    private void NotifyRows()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>O anki satır değerleriyle test fişi gönderir; kaydı etkilemez.</summary>
    internal async Task TestAsync(PrinterWizardRow row, PrintTestKind kind = PrintTestKind.Plain)
    {
        // The status is set before the await so the row shows progress while the request is
        // pending.
        row.Status = "Gönderiliyor...";
        try
        {
            var dto = new PrinterProbeRequest
            {
                Printer = Definition(row.Found, row.DisplayName, row.Columns),
                Label = row.DisplayName,
                Kind = kind,
            };
            var result = await _ctx.Api.ProbePrinterAsync(dto);
            // On success, the Turkish-letters test clears the status and opens the letter choice
            // instead of asking the user to name the printer.
            var letters = kind == PrintTestKind.TurkishLetters;
            row.Status = result.PreviewOnly
                ? "Bu pakette fiş yazıcıya gitmez, ekranda önizlenir."
                : result.Sent ? (letters ? null : "Gönderildi. Fiş çıktı mı? Çıktıysa ad verin.")
                : "Yanıt yok, açık mı?";
            if (letters && (result.Sent || result.PreviewOnly)) row.OpenTurkishChoice();
        }
        catch (ApiException ex)
        {
            row.Status = ex.Message;
        }
    }

    /// <summary>
    /// Only exactly 32 columns selects 58 mm paper, and a null column count gives 80 mm paper with
    /// CharsPerLine left null.
    /// </summary>
    private static PrinterDefinitionDto Definition(DiscoveredPrinterDto d, string name, int? columns = null) => new()
    {
        Name = name,
        Transport = d.Transport,
        WindowsPrinterName = d.WindowsPrinterName,
        Host = d.Host,
        Port = d.Port,
        CharsPerLine = columns,
        // 32 sütun 58 mm kağıda karşılık gelir.
        PaperWidth = columns == 32 ? PrinterPaperWidth.Mm58 : PrinterPaperWidth.Mm80,
    };

    /// <summary>Mevcut ayarlarla adlı seçimi birleştirir. Mevcut fiş ve paket yazıcısı
    /// korunur. columns: yazıcı başına sütun sayısı; picks: Türkçe harf seçimi.</summary>
    public static PrintingSettingsDto Merge(PrintingSettingsDto current,
        IReadOnlyList<(DiscoveredPrinterDto Found, string Name)> added,
        IReadOnlyDictionary<DiscoveredPrinterDto, int>? columns = null,
        IReadOnlyDictionary<DiscoveredPrinterDto, TurkishLetterPick>? picks = null)
    {
        // Stations are copied with a case-insensitive key, so TryAdd keeps any existing mapping
        // and never adds a second station that differs only in case.
        var stations = new Dictionary<string, string>(current.Routing.Stations, StringComparer.OrdinalIgnoreCase);
        var receipt = current.Routing.ReceiptPrinter;
        var delivery = current.Routing.DeliveryPrinter;
        var printers = current.Printers.ToList();
        foreach (var (found, name) in added)
        {
            var clean = name.Trim();
            var definition = Definition(found, clean, columns?.TryGetValue(found, out var c) == true ? c : null);
            printers.Add(picks?.TryGetValue(found, out var pick) == true ? pick.ApplyTo(definition) : definition);
            // Adı Kasa/Paket ise boşsa o görevin yazıcısı olur; başka adlı yazıcı aynı adlı istasyona bağlanır.
            if (clean.Equals("Kasa", StringComparison.OrdinalIgnoreCase)) receipt ??= clean;
            else if (clean.Equals("Paket", StringComparison.OrdinalIgnoreCase)) delivery ??= clean;
            else stations.TryAdd(clean, clean);
        }
        // If no receipt printer was already set and no printer was named Kasa, the first added
        // printer becomes the receipt printer. For example, adding "Bar" and "Mutfak" with no
        // receipt printer sets the receipt printer to "Bar" and adds both as stations.
        receipt ??= added.Count > 0 ? added[0].Name.Trim() : null;
        return current with
        {
            Printers = printers,
            Routing = current.Routing with { Stations = stations, ReceiptPrinter = receipt, DeliveryPrinter = delivery },
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Rows with blank names are skipped and are not saved.
        var named = Rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)).Select(r => (r.Found, r.Name)).ToList();
        if (named.Count == 0)
        {
            Message = "Kaydetmek için en az bir yazıcıya ad verin.";
            return;
        }
        var names = _section.Printers.Select(p => p.Name.Trim())
            .Concat(named.Select(n => n.Name.Trim())).ToList();
        // Duplicates are checked against both saved and new names, ignoring case, so a saved "Bar"
        // with a new "bar" is rejected.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            Message = Strings.Prn_Invalid;
            return;
        }
        try
        {
            // The settings are fetched fresh before merging, so the merge starts from the server's
            // current state.
            var current = await _ctx.Api.GetPrintingSettingsAsync();
            var kayitli = Rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)).ToList();
            var merged = Merge(current, named,
                kayitli.ToDictionary(r => r.Found, r => r.Columns),
                kayitli.Where(r => r.Pick is not null).ToDictionary(r => r.Found, r => r.Pick!));
            var onay = await _ctx.Approvals.RunAsync(
                Permission.ManageSettings, Strings.Prn_Printers,
                _ => _ctx.Api.SavePrintingSettingsAsync(merged));
            // When the approval is cancelled or returns no value, the method returns without a
            // message and the wizard stays open.
            if (!onay.Completed || onay.Value is null) return;
            _section.WizardSaved(onay.Value,
                string.Format(CultureInfo.CurrentCulture, "{0} yazıcı eklendi.", named.Count));
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private void Close() => _section.CloseWizard();

    [RelayCommand]
    private void Advanced() => _section.WizardAdvanced();
}
