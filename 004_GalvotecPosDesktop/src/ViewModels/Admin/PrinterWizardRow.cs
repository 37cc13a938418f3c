/*
 * Holds the editable settings of one discovered printer in the wizard: a name, a column count
 * defaulting to 42, and an optional Turkish-letter choice. Its commands hand this row to the
 * owning PrinterWizard, which makes names unique and sends test prints. The confirmed
 * Turkish-letter pick is kept in Pick for later saving.
 */
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Sihirbazın bir satırı. Test baskıları sihirbaz üzerinden gönderiliyor.
/// </summary>
public sealed partial class PrinterWizardRow : ObservableObject
{
    private readonly PrinterWizard _owner;

    public PrinterWizardRow(PrinterWizard owner, DiscoveredPrinterDto found)
    {
        _owner = owner;
        Found = found;
        _name = string.Empty;
        _columns = 42;
    }

    public DiscoveredPrinterDto Found { get; }
    public string DisplayName => Found.DisplayName;
    public IReadOnlyList<string> Presets => PrinterWizardTexts.Presets;
    public IReadOnlyList<int> ColumnChoices => PrinterEditModel.ColumnChoices;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private int _columns;
    [ObservableProperty] private TurkishLetterChoice? _turkish;

    /// <summary>Kullanıcının Türkçe deneme sayfasından onayladığı seçim; seçilmediyse <c>null</c>.</summary>
    public TurkishLetterPick? Pick { get; private set; }

    [RelayCommand]
    private void SetName(string? preset)
    {
        // A null preset leaves the name unchanged; the owner receives this row along with the
        // preset when making the name unique.
        if (preset is not null) Name = _owner.UniqueName(preset, this);
    }

    /// <summary>
    /// Both test commands pass this row to the owner and differ only in the test kind.
    /// </summary>
    [RelayCommand]
    private Task TestAsync() => _owner.TestAsync(this, PrintTestKind.Plain);

    [RelayCommand]
    private Task TurkishTestAsync() => _owner.TestAsync(this, PrintTestKind.TurkishLetters);

    /// <summary>Türkçe harf seçimini açar; onaylanan seçim <see cref="Pick"/>'e yazılır.</summary>
    internal void OpenTurkishChoice() => Turkish = new TurkishLetterChoice(pick =>
    {
        // The callback stores the pick and returns the confirmation text; a pick without a
        // candidate means the letters will be printed as an image.
        Pick = pick;
        return Task.FromResult(pick.Candidate is { } c
            ? string.Format(CultureInfo.CurrentCulture,
                "{0} satırı seçildi. Kaydet'e basınca kaydedilir.", c.Letter)
            : "Resim olarak basılacak. Kaydet'e basınca kaydedilir.");
    });
}
