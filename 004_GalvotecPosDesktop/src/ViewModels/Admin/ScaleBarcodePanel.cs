/*
 * Edits the scale-barcode settings: rules that map prefix lists to a format, one store-specific
 * format, and a maximum weight. OpenAsync fetches the settings through the owner's Runner, and
 * Load fills the form from them. If the fetch fails or returns nothing, Load uses the standard
 * default instead. Build parses the text fields with the tr-TR culture and runs the standard
 * validation, and SaveAsync sends the result only when the owner allows writes. Learn checks a
 * scanned 13-digit label against the entered weight or price, and ApplyLearned binds that label's
 * two-digit prefix to the matching format.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Terazi barkod ayarları: önek → biçim kuralları.
/// </summary>
public sealed partial class ScaleBarcodePanel : ObservableObject
{
    /// <summary>
    /// The owner supplies the mode switch, the API context, the Runner wrapper that reports success
    /// as a bool, and the write permission.
    /// </summary>
    private readonly MenuAdminSection _owner;
    /// <summary>
    /// Every number shown or parsed goes through this culture, so values use the Turkish comma
    /// decimal separator.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Kurallar: önek → biçim.</summary>
    public ObservableCollection<ScaleRuleRow> Rules { get; } = new();

    /// <summary>Biçim seçenekleri: hazır biçimler + "özel".</summary>
    public IReadOnlyList<ScaleFormatChoice> Formats { get; }

    // ----- Mağazaya özel biçim alanları -----
    [ObservableProperty] private string _customPlu = "5";
    /// <summary>
    /// The custom format fields are strings because they bind to text boxes; Build parses them and
    /// rejects non-numeric input.
    /// </summary>
    [ObservableProperty] private string _customValue = "5";
    [ObservableProperty] private bool _customIsPrice;
    [ObservableProperty] private string _customDecimals = "3";
    [ObservableProperty] private bool _customPriceCheck;
    /// <summary>
    /// Toggling the value kind overwrites any typed decimals: price sets 2 and weight sets 3.
    /// </summary>
    partial void OnCustomIsPriceChanged(bool value)
    {
        OnPropertyChanged(nameof(CustomIsWeight));
        CustomDecimals = value ? "2" : "3";
    }

    /// <summary>Ağırlık seçili (birim = kilo) — tutar radio'sunun tersi.</summary>
    public bool CustomIsWeight { get => !CustomIsPrice; set => CustomIsPrice = !value; }

    /// <summary>
    /// Kept as text and parsed as a decimal in Build; Load writes it back without trailing zeros.
    /// </summary>
    [ObservableProperty] private string _maxWeight = "50";

    // ----- Tanıtma sihirbazı -----
    [ObservableProperty] private string? _learnCode;
    // Editing the code after a learn drops the learned format, so apply only binds a learned prefix.
    partial void OnLearnCodeChanged(string? value) => LearnedFormat = null;
    [ObservableProperty] private string? _learnWeight;
    [ObservableProperty] private string? _learnPrice;
    [ObservableProperty] private string? _learnResult;
    [ObservableProperty] private ScaleBarcodeFormatDto? _learnedFormat;
    /// <summary>
    /// HasLearned is computed, so it is raised here whenever the learned format changes.
    /// </summary>
    partial void OnLearnedFormatChanged(ScaleBarcodeFormatDto? value) => OnPropertyChanged(nameof(HasLearned));
    public bool HasLearned => LearnedFormat is not null;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _message;

    public ScaleBarcodePanel(MenuAdminSection owner)
    {
        _owner = owner;
        // The library formats come first and the store-specific choice comes last. AddRule uses
        // Formats[0] for new rows, so new rows start on the first library format.
        Formats = ScaleBarcodeStandard.Library.Select(f => new ScaleFormatChoice(f.Id, f.Name))
                                   .Append(new ScaleFormatChoice("ozel", "Mağazaya özel biçim"))
                                   .ToList();
    }

    [RelayCommand]
    private void Back() => _owner.Mode = MenuMode.Editor;

    /// <summary>Sekmeye gelince sunucudaki ayarı yükler.</summary>
    internal async Task OpenAsync()
    {
        Error = null;
        Message = null;
        LearnResult = null;
        LearnedFormat = null;
        ScaleBarcodeSettingsDto? s = null;
        // `s` is assigned inside the lambda. The server result is used only if Runner reports
        // success and a non-null object arrived.
        if (await _owner.Runner(async ct => { s = await _owner.Context.Api.GetScaleBarcodeSettingsAsync(ct); }) && s is not null)
        {
            Load(s);
        }
        else
        {
            Load(ScaleBarcodeStandard.Default);
        }
    }

    internal void Load(ScaleBarcodeSettingsDto s)
    {
        Rules.Clear();
        foreach (var r in s.Rules)
        {
            // A row whose FormatId matches no choice gets a null Format, which Build sends as an
            // empty id.
            Rules.Add(new ScaleRuleRow { Prefixes = r.Prefixes, Format = Formats.FirstOrDefault(f => f.Id == r.FormatId) });
        }
        // When no custom format was saved, the GS1 weight format fills the custom fields so they
        // never start empty.
        var c = s.Custom ?? ScaleBarcodeStandard.Gs1Weight;
        CustomPlu = c.PluLength.ToString(Tr);
        CustomValue = c.ValueLength.ToString(Tr);
        CustomIsPrice = c.Value == ScaleValueKind.Price;
        CustomDecimals = c.ValueDecimals.ToString(Tr);
        CustomPriceCheck = c.PriceCheckDigit;
        // The "0.###" pattern drops trailing zeros: 50 gives "50" and 12.5 gives "12,5".
        MaxWeight = s.MaxWeightKg.ToString("0.###", Tr);
    }

    [RelayCommand]
    private void AddRule() => Rules.Add(new ScaleRuleRow { Prefixes = string.Empty, Format = Formats[0] });

    [RelayCommand]
    private void RemoveRule(ScaleRuleRow? row)
    {
        if (row is not null)
        {
            Rules.Remove(row);
        }
    }

    /// <summary>GS1 standart varsayılanını yükler — kaydetmeyi unutmayın.</summary>
    [RelayCommand]
    private void ResetDefaults()
    {
        Load(ScaleBarcodeStandard.Default);
        Message = "GS1 varsayılanı yüklendi: 20–26 ağırlık, 27–28 tutar. Kaydetmeyi unutmayın.";
        Error = null;
    }

    /// <summary>Formdan ayar nesnesini kurar; hataysa <see cref="Error"/> dolar.</summary>
    internal ScaleBarcodeSettingsDto? Build()
    {
        Error = null;
        ScaleBarcodeFormatDto? custom = null;
        // The custom format is parsed and sent only if some rule uses it. Otherwise Custom stays
        // null and invalid custom fields are ignored.
        if (Rules.Any(r => r.Format?.Id == "ozel"))
        {
            if (!int.TryParse(CustomPlu, out var plu) || !int.TryParse(CustomValue, out var value) || !int.TryParse(CustomDecimals, out var decimals))
            {
                Error = "Özel biçimde hane sayıları rakam olmalı.";
                return null;
            }
            custom = new ScaleBarcodeFormatDto
            {
                Id = "ozel",
                Name = "Mağazaya özel biçim",
                PluLength = plu,
                ValueLength = value,
                Value = CustomIsPrice ? ScaleValueKind.Price : ScaleValueKind.Weight,
                ValueDecimals = decimals,
                PriceCheckDigit = CustomPriceCheck,
            };
        }
        // NumberStyles.Number with tr-TR reads "12,5" as 12.5 and treats "." as a thousands
        // separator.
        if (!decimal.TryParse(MaxWeight, System.Globalization.NumberStyles.Number, Tr, out var maxWeight))
        {
            Error = "En yüksek ağırlık geçersiz (ör. 50).";
            return null;
        }
        var candidate = new ScaleBarcodeSettingsDto
        {
            Rules = Rules.Select(r => new ScaleBarcodeRuleDto { Prefixes = r.Prefixes.Trim(), FormatId = r.Format?.Id ?? string.Empty }).ToList(),
            Custom = custom,
            MaxWeightKg = maxWeight,
        };
        // Validate returns null when the settings are valid; otherwise it returns the message that
        // is shown as Error.
        var validation = ScaleBarcodeStandard.Validate(candidate);
        if (validation is not null)
        {
            Error = validation;
            return null;
        }
        return candidate;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The write permission is checked before Build, so a read-only user sees only the licence
        // message.
        if (!_owner.CanWrite)
        {
            Error = Strings.Lic_ReadOnly;
            return;
        }
        var settings = Build();
        if (settings is null)
        {
            return;
        }
        // The success message appears only when Runner reports success; otherwise Message is left
        // as it was.
        if (await _owner.Runner(async ct => { await _owner.Context.Api.SaveScaleBarcodeSettingsAsync(settings, ct); }))
        {
            Message = "Terazi ayarı kaydedildi; kasalar menüyle birlikte yeni ayarı alır.";
        }
    }

    /// <summary>Etiketi okutup uygun biçimi bulur — terazi bayisine "hangi biçimi seçeyim" diye sormaya son.</summary>
    [RelayCommand]
    private void Learn()
    {
        Error = null;
        LearnedFormat = null;
        var code = (LearnCode ?? string.Empty).Trim();
        // Unparseable, zero or negative entries become null, so each value counts only if it is
        // positive.
        decimal? weight = Desktop.Domain.Money.TryParse(LearnWeight, out var w) && w > 0 ? w : null;
        decimal? price = Desktop.Domain.Money.TryParse(LearnPrice, out var p) && p > 0 ? p : null;

        if (code.Length != 13 || !code.All(char.IsAsciiDigit))
        {
            LearnResult = "13 haneli etiket barkodunu girin.";
            return;
        }
        if (weight is null && price is null)
        {
            LearnResult = "Etiketteki ağırlığı ya da tutarı girin.";
            return;
        }
        // `code[^1] - '0'` turns the last character into its digit value, which must equal the
        // check digit computed over the first 12 digits.
        if (code[^1] - '0' != ScaleBarcodeStandard.Ean13CheckDigit(code.AsSpan(0, 12)))
        {
            LearnResult = "Barkod geçersiz (EAN-13 kontrol hanesi tutmuyor). Etiketi yeniden okutun.";
            return;
        }

        // The first match is taken as the best one; any others are listed in the result text as
        // alternatives.
        var matches = ScaleBarcodeStandard.Learn(code, weight, price);
        if (matches.Count == 0)
        {
            LearnResult = "Hazır biçimlerin hiçbiri bu etiketi verilen değerle okumadı. \"Mağazaya özel biçim\" ile önek, ürün kodu ve değer hanelerini girin ya da terazi bayisine terazi ayar kartını gösterin.";
            return;
        }
        var best = matches[0];
        LearnedFormat = best.Format;
        // code[..2] is the label prefix that ApplyLearned binds. The PLU read from the label and
        // its key are shown so the product card can be filled in.
        LearnResult = string.Format(Tr, "Uygun biçim: {0}. Önek {1}; etiketteki ürün kodu {2} → ürün kartına \"{3}\" yazın.",
            best.Format.Name, code[..2], best.Read.Plu, best.Read.PluKey)
            + (matches.Count > 1 ? " " + string.Format(Tr, "Bu etiketi şunlar da okuyor: {0}.", string.Join(", ", matches.Skip(1).Select(m => m.Format.Name))) : string.Empty);
    }

    /// <summary>Bulunan biçimi listeye ekler ve öneki ona bağlar; önek diğer kurallardan çıkarılır.</summary>
    [RelayCommand]
    private void ApplyLearned()
    {
        var f = LearnedFormat;
        // The length guard keeps the [..2] slice from throwing when the code is shorter than two
        // characters.
        if (f is null || LearnCode is not { Length: >= 2 } learnCode)
        {
            return;
        }
        // The prefix is the first two characters after trimming. A learned format exists only while
        // LearnCode still holds the 13-digit code that Learn accepted.
        var prefix = learnCode.Trim()[..2];
        // Aynı öneki başka kurallardan söküp bu biçime ver.
        foreach (var r in Rules.ToList())
        {
            var others = ScaleBarcodeStandard.ExpandPrefixes(r.Prefixes).Where(x => x != prefix).ToList();
            // A shorter list after filtering means this rule held the prefix. For example, if a
            // rule expands to 20, 21, 22 and the prefix is 21, the rule is rewritten as "20,22". A
            // rule that held only 21 is removed.
            if (others.Count != ScaleBarcodeStandard.ExpandPrefixes(r.Prefixes).Count)
            {
                if (others.Count == 0)
                {
                    Rules.Remove(r);
                }
                else
                {
                    r.Prefixes = string.Join(",", others);
                }
            }
        }
        // If the learned format's id is not among the choices, the new row gets a null Format.
        Rules.Add(new ScaleRuleRow { Prefixes = prefix, Format = Formats.FirstOrDefault(x => x.Id == f.Id) });
        // Only the form changes here; nothing is stored until SaveAsync runs.
        Message = string.Format(Tr, "{0} öneki \"{1}\" biçimine bağlandı. Kaydetmeyi unutmayın.", prefix, f.Name);
    }
}
