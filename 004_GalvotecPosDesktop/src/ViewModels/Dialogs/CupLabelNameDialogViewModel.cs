using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Sonuç: etikete yazılacak müşteri adı (null = adsız).</summary>
public sealed record CupLabelNameChoice(string? Name);

/// <summary>
/// Fincan/bardak etiketi için İSTEĞE BAĞLI müşteri adı ekranı: hazır ad önerisi, ekran klavyesi (türkçe) ve
/// "adsız yazdır" / "tamam" akışları.
/// </summary>
public sealed partial class CupLabelNameDialogViewModel : DialogViewModel<CupLabelNameChoice>
{
    /// <summary>
    /// Cap shared by the key handlers and Clean; typed input stops here and pasted or bound text is
    /// cut back to it.
    /// </summary>
    public const int MaxLength = 30;

    // Büyük harf dönüşümü için Türkçe kültür (i → İ).
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; } =
    [
        new ReadOnlyCollection<string>(["q", "w", "e", "r", "t", "y", "u", "ı", "o", "p", "ğ", "ü"]),
        new ReadOnlyCollection<string>(["a", "s", "d", "f", "g", "h", "j", "k", "l", "ş", "i"]),
        new ReadOnlyCollection<string>(["z", "x", "c", "v", "b", "n", "m", "ö", "ç"]),
    ];

    public CupLabelNameDialogViewModel(string? suggestion) : base("Müşteri adı (isteğe bağlı)")
    {
        Suggestion = string.IsNullOrWhiteSpace(suggestion) ? null : suggestion.Trim();
        _name = Suggestion ?? string.Empty;
        // Shift starts on for an empty name so the first letter is capitalised; a suggestion keeps
        // its own casing.
        _shift = _name.Length == 0; // boş başlangıçta büyük harf; hazır ad → küçük (isim zaten en doğal biçimde)
    }

    /// <summary>Önerilen ad (kırpılmış; boşsa null).</summary>
    public string? Suggestion { get; }
    public string? SuggestionText => Suggestion is null ? null : string.Format(CultureInfo.CurrentCulture, "Öneri: {0}", Suggestion);

    /// <summary>Ad girilmiş mi (boş/yalnız boşluk değil).</summary>
    public bool HasName => !string.IsNullOrWhiteSpace(Name);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasName))]
    private string _name; // OnNameChanged ile MaxLength'e kırpılır

    [ObservableProperty]
    private bool _shift;

    partial void OnNameChanged(string value)
    {
        // Assigning Name again re-enters this handler, but the cut value is within MaxLength, so
        // it stops after one pass.
        if (value.Length > MaxLength) Name = value[..MaxLength];
    }

    [RelayCommand]
    private void Key(string key)
    {
        if (string.IsNullOrEmpty(key) || Name.Length >= MaxLength) return;
        // Uses the Turkish culture so that "i" becomes "İ" and "ı" becomes "I", not the invariant
        // mapping.
        Name += Shift ? key.ToUpper(Tr) : key;
        Shift = false;
    }

    [RelayCommand]
    private void Space()
    {
        // No leading space, no double space and no space once the cap is reached; Shift turns on
        // after a space so each word starts capitalised.
        if (Name.Length == 0 || Name.EndsWith(' ') || Name.Length >= MaxLength) return;
        Name += " ";
        Shift = true;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Name.Length == 0) return;
        Name = Name[..^1];
        // Shift comes back on only when the cursor is again at the start of a word.
        Shift = Name.Length == 0 || Name.EndsWith(' ');
    }

    [RelayCommand]
    private void ToggleShift() => Shift = !Shift;

    [RelayCommand]
    private void Clear()
    {
        Name = string.Empty;
        Shift = true;
    }

    /// <summary>"Tamam": temizlenmiş adla kapanır (ad boşsa adsız).</summary>
    public override void Accept() => Close(new CupLabelNameChoice(Clean(Name)));

    /// <summary>"Adsız yazdır": ad yazılmadan kapanır.</summary>
    [RelayCommand]
    private void PrintWithoutName() => Close(new CupLabelNameChoice((string?)null));

    /// <summary>Temizlenmiş ad: içteki/uçtaki fazla boşluk sıkıştırılır, MaxLength karakterle sınırlanır; boşsa null.</summary>
    internal static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Collapses runs of spaces, for example "  Ali   Can " becomes "Ali Can".
        var packed = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Trims again after the cut so a space at the cut point doesn't leave a trailing blank.
        return packed.Length <= MaxLength ? packed : packed[..MaxLength].TrimEnd();
    }
}
