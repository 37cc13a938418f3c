using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Türkçe harf testinin sonucu: bir karakter sayfası adayı ya da resim baskısı.
/// </summary>
public sealed record TurkishLetterPick(CodePageCandidate? Candidate)
{
    /// <summary>Sonucu, düzenlenen profile yazar — kayıt henüz yapılmış olmayabilir.</summary>
    public PrinterDefinitionDto ApplyTo(PrinterDefinitionDto d) => Candidate is null
        ? d with { TextAsImage = true, SupportsImages = true }
        : d with { CodePage = Candidate.Page, CodePageCommandNumber = Candidate.Number, TextAsImage = false };

    /// <summary>Sonucu, açık olan düzenleme formuna yazar.</summary>
    public void ApplyTo(PrinterEditModel p)
    {
        // A non-null candidate means a code page was chosen; null always means image printing,
        // which is the only path that also turns on image support.
        if (Candidate is not null)
        {
            p.CodePage = Candidate.Page;
            p.CodePageCommandNumber = Candidate.Number;
            p.TextAsImage = false;
            return;
        }
        p.TextAsImage = true;
        p.SupportsImages = true;
    }

    /// <summary>
    /// Shared pick for image printing; the null cast picks the record's candidate constructor.
    /// </summary>
    public static TurkishLetterPick Images { get; } = new((CodePageCandidate?)null);
}

/// <summary>
/// "Yazıcının basabildiği Türkçe harfi seçin" ekranı. Seçim, sistemde hiçbir şeyi değiştirmez:
/// sonuç, verilen uygulama işlevine aktarılır ve düzenlenen profile yazılır.
///
/// Seçilen aday karakter sayfası, resim yolu ya da "hiçbiri" olabilir; aday ve resim seçimleri
/// aynı uygulama işlevinden geçirilir.
/// </summary>
public sealed partial class TurkishLetterChoice(Func<TurkishLetterPick, Task<string?>> apply) : ObservableObject
{
    /// <summary>
    /// Button labels follow the order of the trial candidates; ChooseAsync maps a label back by
    /// comparing the same string form of each letter.
    /// </summary>
    public IReadOnlyList<string> Letters { get; } =
        TurkishCodePages.TrialCandidates.Select(c => c.Letter.ToString()).ToList();

    [ObservableProperty]
    private bool _noneSelected;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string? _picked;

    [RelayCommand]
    private async Task ChooseAsync(string letter)
    {
        var candidate = TurkishCodePages.TrialCandidates
            .FirstOrDefault(c => c.Letter.ToString() == letter);
        // An unknown label does nothing, so the screen state is left untouched.
        if (candidate is null)
        {
            return;
        }

        // Choosing a letter clears an earlier "none" answer before the apply call finishes.
        NoneSelected = false;
        var outcome = await apply(new TurkishLetterPick(candidate));
        // A null outcome leaves the previous pick and status shown.
        if (outcome is not null)
        {
            Picked = letter;
            Status = outcome;
        }
    }

    /// <summary>
    /// Only flags the answer; nothing is applied to the profile.
    /// </summary>
    [RelayCommand]
    private void None() => NoneSelected = true;

    [RelayCommand]
    private async Task UseImagesAsync()
    {
        var outcome = await apply(TurkishLetterPick.Images);
        if (outcome is not null)
        {
            Picked = "Türkçe harfleri resim olarak bas";
            Status = outcome;
        }
    }
}
