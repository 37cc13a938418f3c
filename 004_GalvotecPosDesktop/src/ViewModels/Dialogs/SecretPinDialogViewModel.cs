/*
 * Asks for a hidden PIN through a pad that accepts up to 12 characters. Text and keys go to the
 * pad first. Accept closes with the PIN only when it has at least 4 characters, otherwise it shows
 * an error.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Gizli PIN isteyen dialog — en fazla 12, en az 4 hane.
/// </summary>
public sealed class SecretPinDialogViewModel : DialogViewModel<string>
{
    public PinPadModel Pin { get; } = new(12);

    public SecretPinDialogViewModel(string title, string hint) : base(title)
    {
        Hint = hint;
        // A submit from the pad runs through Accept, so the same length check applies.
        Pin.Submitted += (_, _) => Accept();
    }

    public string Hint { get; }

    public override void Accept()
    {
        if (Pin.Value.Length < 4)
        {
            Error = Resources.Strings.Pin_TooShort;
            return;
        }
        Close(Pin.Value);
    }

    public override bool HandleText(string text) => Pin.HandleText(text);
    /// <summary>
    /// Keys the pad does not handle fall through to the base handling.
    /// </summary>
    public override bool HandleKey(System.Windows.Input.Key key)
        => Pin.HandleKey(key) || base.HandleKey(key);
}
