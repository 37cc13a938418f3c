/*
 * Unlocks the screen for the user who is already signed in by checking a PIN again. The stored
 * device credentials and the session user's id go with the PIN to the API's PIN login. On success
 * the session is signed in with the response and the navigator unlocks. If the credentials or the
 * user are missing, or the user picks switch user, the session flow signs out instead. The
 * navigation hooks do nothing and always allow leaving, and typed text and key presses go to the
 * pin pad.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class LockViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, Galvotec.Pos.Desktop.Services.IShortcutHandler, Galvotec.Pos.Desktop.Services.ITextInputTarget, Galvotec.Pos.Desktop.Services.INavigationAware
{
    private readonly Galvotec.Pos.Desktop.Services.Api.IPosApi _api;
    private readonly Galvotec.Pos.Desktop.Services.ISessionContext _session;
    private readonly Galvotec.Pos.Desktop.Infrastructure.IDeviceCredentialStore _device;
    private readonly Galvotec.Pos.Desktop.Services.INavigator _navigator;
    private readonly Galvotec.Pos.Desktop.Services.ISessionFlow _flow;

    public LockViewModel(Galvotec.Pos.Desktop.Services.Api.IPosApi api, Galvotec.Pos.Desktop.Services.ISessionContext session, Galvotec.Pos.Desktop.Infrastructure.IDeviceCredentialStore device, Galvotec.Pos.Desktop.Services.INavigator navigator, Galvotec.Pos.Desktop.Services.ISessionFlow flow) : base()
    {
        _api = api;
        _session = session;
        _device = device;
        _navigator = navigator;
        _flow = flow;
        // The name is read once at construction; it is empty when no user is set, and it does not
        // follow later session changes.
        UserName = session.User?.Name ?? string.Empty;
        // Submitting the pad starts the unlock command without awaiting it; UnlockAsync catches
        // its own errors.
        Pin.Submitted += delegate {
            UnlockCommand.ExecuteAsync(null);
            return;
        };
        return;
    }

    public Galvotec.Pos.Desktop.ViewModels.PinPadModel Pin
    {
        get;
    } = new Galvotec.Pos.Desktop.ViewModels.PinPadModel(8);

    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _error;

    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private bool _isBusy;

    public string UserName
    {
        get;
    }

    public System.Threading.Tasks.Task OnNavigatedToAsync()
    {
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task<bool> CanLeaveAsync()
    {
        // The lock screen never blocks navigation away from itself.
        return System.Threading.Tasks.Task.FromResult<bool>(true);
    }

    public void OnNavigatedFrom()
    {
        return;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private async System.Threading.Tasks.Task UnlockAsync()
    {
        Galvotec.Pos.Desktop.Infrastructure.DeviceCredentials? credentials = _device.Current;
        // A PIN login needs both the device credentials and a user id, so without either the only
        // way forward is to sign out.
        if (credentials is null || _session.User is null)
        {
            await _flow.SignOutAsync(null);
            return;
        }
        // This check comes after the credential check, so missing credentials still cause a sign
        // out even when the PIN is short.
        if (Pin.Value.Length < 4)
        {
            Error = Galvotec.Pos.Desktop.Resources.Strings.Pin_TooShort;
            return;
        }
        IsBusy = true;
        string pin = Pin.Value;
        // The pad is cleared before the request, so a wrong PIN has to be entered again.
        Pin.Clear();
        try 
        {
            Galvotec.Pos.Contracts.Auth.LoginResponse response = await _api.PinLoginAsync(new Galvotec.Pos.Contracts.Auth.PinLoginRequest
            {
                DeviceId = credentials.DeviceId, 
                DeviceSecret = credentials.DeviceSecret, 
                Pin = pin, 
                UserId = _session.User.Id
            }, default(System.Threading.CancellationToken));
            // The session is signed in before the navigator unlocks; if SignIn throws, the screen
            // stays locked and the error is shown.
            _session.SignIn(response);
            _navigator.Unlock();
        }
        catch (System.Exception ex)
        {
            // API rejections, such as a wrong PIN, are translated into Error, and IsBusy is reset
            // in finally.
            Error = Galvotec.Pos.Desktop.Services.ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
        return;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private System.Threading.Tasks.Task SwitchUserAsync()
    {
        return _flow.SignOutAsync(null);
    }

    public bool HandleText(string text)
    {
        return Pin.HandleText(text);
    }

    public bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Modifiers are ignored; every key goes to the pin pad.
        return Pin.HandleKey(key);
    }
}
