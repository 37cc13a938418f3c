/*
 * Runs a three-step PIN change: the first entry is kept as the current PIN, the second as the new
 * PIN, and the third must repeat the new one before both are sent to the API. The pin pad's
 * Submitted event and Enter both go into Accept, which reads Step to decide what the typed value
 * means and then clears the pad for the next entry. StepText follows Step so the prompt changes
 * with it. A mismatched repeat goes back to step 1, and an API failure restarts from step 0. On
 * success the dialog closes with the returned LoginResponse.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed partial class ChangePinDialogViewModel : DialogViewModel<LoginResponse>
{
    private readonly IPosApi _api;

    public ChangePinDialogViewModel(IPosApi api, bool forced) : base(Strings.ChangePin_Title)
    {
        _api = api;
        Forced = forced;
        // Submitting on the pad runs the same step logic as pressing Enter.
        Pin.Submitted += (_, _) => Accept();
    }

    public bool Forced { get; }
    public PinPadModel Pin { get; } = new(maxLength: 8);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StepText))] private int _step;
    private string _current = string.Empty;
    private string _new = string.Empty;

    /// <summary>
    /// Step 0 asks for the current PIN, 1 for the new one, and any other value (2) asks for the
    /// repeat.
    /// </summary>
    public string StepText => Step switch { 0 => Strings.ChangePin_Current, 1 => Strings.ChangePin_New, _ => Strings.ChangePin_Repeat };

    public override async void Accept()
    {
        // Input is ignored while the API call runs, so a second submit cannot send the request
        // twice.
        if (IsBusy) return;
        // Each step needs at least four digits; a shorter entry shows the error and keeps what was
        // typed.
        if (Pin.Value.Length < 4) { Error = Strings.Pin_TooShort; return; }
        Error = null;
        switch (Step)
        {
            case 0:
                _current = Pin.Value;
                Pin.Clear();
                Step = 1;
                break;
            case 1:
                if (Pin.Value == _current) { Error = Strings.ChangePin_Same; Pin.Clear(); break; }
                // A PIN made of one repeated digit, such as "1111" or "777777", gives one distinct
                // character and is refused.
                if (Pin.Value.Distinct().Count() == 1) { Error = Strings.ChangePin_Weak; Pin.Clear(); break; }
                _new = Pin.Value;
                Pin.Clear();
                Step = 2;
                break;
            default:
                // On a mismatch only the new PIN is asked for again; _current is kept.
                if (Pin.Value != _new) { Error = Strings.ChangePin_Mismatch; Pin.Clear(); Step = 1; break; }
                IsBusy = true;
                try
                {
                    var response = await _api.ChangePinAsync(new ChangePinRequest { CurrentPin = _current, NewPin = _new });
                    Close(response);
                }
                catch (Exception ex)
                {
                    Error = ErrorTranslator.Translate(ex);
                    Pin.Clear();
                    // After any error the whole flow starts again from the current PIN.
                    Step = 0;
                }
                finally
                {
                    IsBusy = false;
                }
                break;
        }
    }

    public override bool HandleText(string text) => Pin.HandleText(text);
    /// <summary>
    /// Keys the pad does not consume fall through to the base dialog handling.
    /// </summary>
    public override bool HandleKey(System.Windows.Input.Key key) => Pin.HandleKey(key) || base.HandleKey(key);
}
