using System.Windows.Input;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Shared masked PIN pad state (login and unlock overlay must not duplicate masking).</summary>
public sealed partial class PinPadModel(int maxLength = 8) : ObservableObject
{
    public int MaxLength { get; } = maxLength;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Masked))]
    [NotifyPropertyChangedFor(nameof(HasValue))]
    private string _value = string.Empty;

    [ObservableProperty]
    private bool _isEnabled = true;

    public string Masked => new('●', Value.Length);
    public bool HasValue => Value.Length > 0;

    /// <summary>Raised once on confirm.</summary>
    public event EventHandler? Submitted;

    /// <summary>Disabling the pad discards any partially typed PIN.</summary>
    partial void OnIsEnabledChanged(bool value)
    {
        // Clearing on disable means a re-enabled pad always starts empty.
        if (!value) Value = string.Empty;
    }

    [RelayCommand]
    private void Press(string? digit)
    {
        if (!IsEnabled) return;
        // Rejects the whole input if any character is not an ASCII digit, so no partial text is
        // appended.
        if (string.IsNullOrEmpty(digit) || !digit.All(char.IsAsciiDigit)) return;
        // Input that would exceed MaxLength is dropped entirely rather than truncated; with 8,
        // "1234567" plus "89" adds nothing.
        if (Value.Length + digit.Length <= MaxLength)
            Value += digit;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (!IsEnabled) return;
        if (Value.Length > 0) Value = Value[..^1];
    }

    [RelayCommand]
    public void Clear() => Value = string.Empty;

    [RelayCommand]
    private void Submit()
    {
        // A disabled pad never raises Submitted, even on Enter.
        if (IsEnabled) Submitted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Typed digit routing for the hidden input (focus-safe: direct ascii, no IME dependence).</summary>
    public bool HandleText(string text)
    {
        // Returning false leaves non-digit text for other handlers; digits are reported handled
        // even when disabled or full.
        if (text.Length == 0 || !text.All(char.IsAsciiDigit)) return false;
        Press(text);
        return true;
    }

    /// <summary>Control keys: backspace, submit, esc-clear.</summary>
    public bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Back:
                Backspace();
                return true;
            case Key.Return:
                Submit();
                return true;
            case Key.Escape:
                // Escape is consumed only when there is something to clear, so an empty pad lets
                // Escape reach the page.
                if (HasValue) { Clear(); return true; }
                return false;
            default:
                return false;
        }
    }
}
