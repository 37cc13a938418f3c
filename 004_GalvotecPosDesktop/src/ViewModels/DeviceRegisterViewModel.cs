/*
 * Registers this machine as a POS device and then sends the user to login. A device name, which
 * starts as the machine name, and a manager PIN typed on a pin pad are sent to the API. The
 * returned device id, secret and name go to the credential store, and only then does navigation to
 * login happen. Submitting the pin pad runs the same register command as the button, and typed
 * text and key presses are passed to the pin pad.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class DeviceRegisterViewModel : Galvotec.Pos.Desktop.ViewModels.PageViewModel, Galvotec.Pos.Desktop.Services.ITextInputTarget
{
    private readonly Galvotec.Pos.Desktop.Infrastructure.IDeviceCredentialStore _device;

    public DeviceRegisterViewModel(PageContext ctx, Galvotec.Pos.Desktop.Infrastructure.IDeviceCredentialStore device) : base(ctx)
    {
        _device = device;
        _deviceName = System.Environment.MachineName;
        // The command is started without awaiting it; failures inside RegisterAsync are caught
        // there and shown in Error.
        Pin.Submitted += delegate {
            RegisterCommand.ExecuteAsync(null);
            return;
        };
        return;
    }

    public Galvotec.Pos.Desktop.ViewModels.PinPadModel Pin
    {
        get;
    } = new Galvotec.Pos.Desktop.ViewModels.PinPadModel(8);

    public override string Title
    {
        get
        {
            return Galvotec.Pos.Desktop.Resources.Strings.Device_Title;
        }
    }

    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _deviceName;

    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _error;

    [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private async System.Threading.Tasks.Task RegisterAsync()
    {
        Error = null;
        // The name is trimmed before the check, so a name of only spaces counts as empty, and the
        // trimmed form is what gets sent.
        string? name = DeviceName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Error = Galvotec.Pos.Desktop.Resources.Strings.Device_NameRequired;
            return;
        }
        // The PIN is checked only after the name; for example, "123" sets Pin_TooShort and leaves
        // the digits on the pad.
        if (Pin.Value.Length < 4)
        {
            Error = Galvotec.Pos.Desktop.Resources.Strings.Pin_TooShort;
            return;
        }
        IsBusy = true;
        string? pin = Pin.Value;
        // The PIN is copied, then the pad is cleared before the request, so after any failure the
        // user must type it again.
        Pin.Clear();
        try 
        {
            Galvotec.Pos.Contracts.Auth.RegisterDeviceResponse response = await Ctx.Api.RegisterDeviceAsync(new Galvotec.Pos.Contracts.Auth.RegisterDeviceRequest
            {
                DeviceName = name, 
                ManagerPin = pin
            }, System.Threading.CancellationToken.None);
            // The device identity is saved before moving on; if saving fails the error is shown and
            // no navigation happens.
            await _device.SaveAsync(new Galvotec.Pos.Desktop.Infrastructure.DeviceCredentials(
                response.DeviceId, response.DeviceSecret, response.DeviceName), System.Threading.CancellationToken.None);
            await Ctx.Navigator.ToLoginAsync(Galvotec.Pos.Desktop.Resources.Strings.Device_Registered);
        }
        catch (System.Exception ex)
        {
            // Failures from the API call, the save or the navigation all end here, and IsBusy is
            // reset in finally.
            Error = Galvotec.Pos.Desktop.Services.ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
        return;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private System.Threading.Tasks.Task BackAsync()
    {
        return Ctx.Navigator.ToSetupAsync();
    }

    public bool HandleText(string text)
    {
        return Pin.HandleText(text);
    }

    public override bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Modifiers are ignored; every key goes to the pin pad.
        return Pin.HandleKey(key);
    }
}
