/*
 * Shows the recovery code held by an IRecoveryCodeStore, masked until revealed, and lets the user
 * save it to a text file, print it, or confirm they wrote it down. Each path calls MarkSavedAsync
 * on the store only after it succeeds, then sets Message. The panel listens to every property
 * change of the store and re-raises its own derived properties, so the view follows the store.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Setup;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Kurtarma kodunun ekranı: kodu gizli ya da açık gösterir, dosyaya kaydeder veya yazdırır.
/// </summary>
public sealed partial class RecoveryCodePanel : ObservableObject
{
    private readonly IRecoveryCodeStore _store;
    private readonly IDialogService _dialogs;
    private readonly IDocumentPrinter? _printer;
    private readonly Func<string> _businessName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayCode), nameof(ToggleText))]
    public partial bool Revealed { get; set; }

    [ObservableProperty]
    public partial string? Message { get; set; }

    /// <summary>Dosyaya yazma işlemi; testlerde değiştirilebilir.</summary>
    internal Func<string, string, Task> WriteFile { get; set; } = (path, text) => File.WriteAllTextAsync(path, text, new UTF8Encoding(true));

    /// <summary>Belgedeki zaman damgası; testler sabitleyebilir.</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    public RecoveryCodePanel(IRecoveryCodeStore store, IDialogService dialogs, IDocumentPrinter? printer, Func<string> businessName, bool revealed = false)
    {
        _store = store;
        _dialogs = dialogs;
        _printer = printer;
        _businessName = businessName;
        Revealed = revealed;
        // The weak event manager keeps the store from holding this panel alive, and an empty
        // property name subscribes to changes of any property.
        PropertyChangedEventManager.AddHandler(_store, OnStoreChanged, string.Empty);
    }

    public bool HasCode => _store.HasCode;

    public bool IsSaved => _store.IsSaved;

    public bool CanPrint => _printer is not null;

    /// <summary>Gizliyken maskelenmiş kod; «Göster» gerçek kodu açar.</summary>
    public string DisplayCode => Revealed ? _store.Code ?? string.Empty : RecoveryCode.Mask(_store.Code);

    public string ToggleText => Revealed ? "Gizle" : "Göster";

    public string StatusText => HasCode
        ? IsSaved ? "Kurtarma kodu kaydedildi." : "Kurtarma kodu henüz kaydedilmedi."
        : "Bu bilgisayarda kayıtlı kurtarma kodu yok. Yedek parolasını aşağıdan değiştirerek yeni bir kod belirleyebilirsiniz.";

    /// <summary>
    /// The document is built anew on each call, so its timestamp is the moment of saving or
    /// printing. A missing code becomes an empty string.
    /// </summary>
    private string Document() => SetupTexts.RecoveryDocument(_businessName(), _store.Code ?? string.Empty, Now());

    [RelayCommand]
    private void Toggle() => Revealed = !Revealed;

    [RelayCommand]
    private async Task SaveToFileAsync()
    {
        if (!HasCode) return;
        var path = await _dialogs.PickSaveFileAsync("Lokmo-kurtarma-kodu.txt", "Metin dosyası (*.txt)|*.txt");
        // A blank path means the dialog gave no file, so nothing is written or marked.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            await WriteFile(path, Document());
            await _store.MarkSavedAsync();
            Message = $"Kurtarma kodu kaydedildi: {path}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Message = "Dosya kaydedilemedi. Başka bir klasör seçip tekrar deneyin.";
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (!HasCode || _printer is null) return;
        bool printed;
        try
        {
            printed = _printer.PrintText("Yedek anahtarı", Document());
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Message = "Yazdırılamadı. Yazıcıyı kontrol edip tekrar deneyin ya da dosyaya kaydedin.";
            return;
        }
        // A false result ends the command without marking the code saved or changing Message.
        if (!printed) return;
        await _store.MarkSavedAsync();
        Message = "Kurtarma kodu yazıcıya gönderildi.";
    }

    [RelayCommand]
    private async Task MarkWrittenAsync()
    {
        // This marks the code saved on the user's word alone, with no file or printout.
        if (!HasCode) return;
        await _store.MarkSavedAsync();
        Message = "Kurtarma kodu kaydedildi.";
    }

    private void OnStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // These four read the store and are raised here. ToggleText depends only on Revealed, and
        // CanPrint is fixed at construction.
        OnPropertyChanged(nameof(HasCode));
        OnPropertyChanged(nameof(IsSaved));
        OnPropertyChanged(nameof(DisplayCode));
        OnPropertyChanged(nameof(StatusText));
    }
}
