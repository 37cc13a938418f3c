/*
 * Lets the user type an amount on a keypad model and completes the dialog with it only when it is
 * greater than zero; otherwise Error is set and the dialog stays open.
 */
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Sayı diyaloğu: tuş takımıyla sıfırdan büyük bir değer girilir.
/// </summary>
public sealed class AmountDialogViewModel : DialogViewModel<decimal?>
{
    public AmountDialogViewModel(string title, decimal? initial, bool allowDecimal, string hint, int maxDecimals = 2)
        : base(title)
    {
        Keypad = new KeypadModel(allowDecimal, maxLength: 10, maxDecimals: maxDecimals);
        Keypad.SetValue(initial);
        // Submitting on the keypad runs the same validation as OK or Enter.
        Keypad.Submitted += (_, _) => Accept();
        Hint = hint;
    }

    public KeypadModel Keypad { get; }
    public string Hint { get; }

    public override void Accept()
    {
        // A null value (nothing typed), zero and negatives are all rejected.
        if (Keypad.Value is not { } value || value <= 0)
        {
            Error = Strings.Amount_Invalid;
            return;
        }
        Close(value);
    }

    public override bool HandleText(string text) => Keypad.HandleText(text);
    public override bool HandleKey(System.Windows.Input.Key key) => Keypad.HandleKey(key) || base.HandleKey(key);
}
