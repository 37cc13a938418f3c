using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Reusable numeric-keypad state: a monetary amount buffer with digit/decimal/
/// backspace/clear/submit editing rules. Host views bind the pad commands and
/// read <see cref="Value"/>; <see cref="Submitted"/> fires on the Enter key.
/// </summary>
public sealed partial class KeypadModel : ObservableObject
{
    public KeypadModel(bool allowDecimal = true, int maxLength = 10, int maxDecimals = 2)
    {
        AllowDecimal = allowDecimal;
        MaxLength = maxLength;
        MaxDecimals = maxDecimals;
    }

    public bool AllowDecimal { get; }
    public int MaxLength { get; }
    public int MaxDecimals { get; }

    [NotifyPropertyChangedFor(nameof(Value), nameof(HasValue), nameof(Display))]
    [ObservableProperty] private string _text = string.Empty;

    /// <summary>Parsed amount, or null while the buffer is empty/invalid.</summary>
    public decimal? Value => Money.TryParse(Text, out var d) ? d : null;

    public bool HasValue => Value is not null;

    /// <summary>Buffer for display, "0" while empty.</summary>
    public string Display => string.IsNullOrEmpty(Text) ? "0" : Text;

    [RelayCommand]
    private void Press(string? key)
    {
        if (string.IsNullOrEmpty(key)) return;

        if (key == "," || key == ".")
        {
            if (!AllowDecimal || Text.Contains(',')) return;
            // Both separators are stored as a comma. An empty buffer gets a leading "0" so it
            // never starts with a separator.
            Text = Text.Length == 0 ? "0," : Text + ",";
            return;
        }

        if (!key.All(char.IsAsciiDigit)) return;

        var comma = Text.IndexOf(',');
        // A key is rejected whole rather than truncated. For example, "12,3" has one decimal, so
        // "45" would make three and is refused when MaxDecimals is 2.
        if (comma >= 0 && (Text.Length - comma - 1) + key.Length > MaxDecimals) return;
        // The length limit counts the comma too.
        if (Text.Length + key.Length > MaxLength) return;

        // While the buffer is exactly "0", a digit key replaces it instead of appending, so "0"
        // then "07" gives "7" rather than "007". An all-zero key still leaves "0".
        Text = Text == "0" ? key.TrimStart('0').PadLeft(1, '0') : Text + key;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Text.Length > 0) Text = Text[..^1];
    }

    [RelayCommand]
    public void Clear() => Text = string.Empty;

    [RelayCommand]
    private void Submit() => Submitted?.Invoke(this, EventArgs.Empty);

    public event EventHandler? Submitted;

    /// <summary>Pre-fill the buffer from an existing amount (comma notation).</summary>
    public void SetValue(decimal? value)
    {
        // Whole amounts show no comma. Others format with '.' under the invariant culture and then
        // swap it to a comma, so 12.50 becomes "12,5". Extra places are rounded to MaxDecimals,
        // with at least one kept.
        Text = value is null
            ? string.Empty
            : value.Value.ToString(value.Value == decimal.Truncate(value.Value)
                ? "0"
                : "0." + new string('#', Math.Max(1, MaxDecimals)),
                System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>Physical-keyboard input fed from the pad's PreviewKeyDown.</summary>
    public bool HandleText(string text)
    {
        // Only single characters are handled. Returning false lets the host process other input.
        if (text.Length == 1 && (char.IsAsciiDigit(text[0]) || text == "," || text == "."))
        {
            Press(text);
            return true;
        }
        return false;
    }

    public bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Back: Backspace(); return true;
            case Key.Enter: Submit(); return true;
            default: return false;
        }
    }
}
