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

    public DeviceRegisterViewModel(Galvotec.Pos.Desktop.Services.PageContext ctx, Galvotec.Pos.Desktop.Infrastructure.IDeviceCredentialStore device) : base(ctx)
    {
        _device = device;
        _deviceName = System.Environment.MachineName;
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
        // Clearing first keeps an old message from showing beside a new validation result.
        Error = null;
        // A name made only of spaces trims to empty and is rejected below.
        string? name = DeviceName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Error = Galvotec.Pos.Desktop.Resources.Strings.Device_NameRequired;
            return;
        }
        if (Pin.Value.Length < 4)
        {
            Error = Galvotec.Pos.Desktop.Resources.Strings.Pin_TooShort;
            return;
        }
        IsBusy = true;
        string? pin = Pin.Value;
        // The admin PIN leaves the pad before the request, so it is not kept on screen if
        // registration fails.
        Pin.Clear();
        try 
        {
            Galvotec.Pos.Contracts.Auth.RegisterDeviceResponse response = await Ctx.Api.RegisterDeviceAsync(new Galvotec.Pos.Contracts.Auth.RegisterDeviceRequest
            {
                SchoolCode = Ctx.School.SchoolCode, 
                PosCode = Ctx.School.PosCode, 
                SetupCode = Ctx.School.SetupCode, 
                DeviceName = name, 
                AdminPin = pin
            }, System.Threading.CancellationToken.None);
            // Registration counts only when both tokens are non-blank after trimming and the
            // device block is present; anything less is treated as an invalid response and ends in
            // the catch below.
            if (response 
            is { 
                DeviceToken: { } deviceToken, 
                AdminToken: { } rawAdminToken, 
                Device: { } device }
                && deviceToken.Trim() is { Length: > 0 } deviceSecret
                && rawAdminToken.Trim() is { Length: > 0 } adminToken)
            {
                // Setup session starts with the admin token before credentials are saved and
                // before moving to the dashboard; if saving fails the error is shown and no
                // navigation happens.
                Ctx.Session.BeginSetup(adminToken);
                await _device.SaveAsync(new Galvotec.Pos.Desktop.Infrastructure.DeviceCredentials
                {
                    DeviceId = response.DeviceId, 
                    DeviceSecret = deviceSecret, 
                    DisplayName = device.DisplayName, 
                    WarehouseId = device.WarehouseId, 
                    WarehouseName = device.WarehouseName
                }, System.Threading.CancellationToken.None);
                await Ctx.Navigator.GoToAsync(Galvotec.Pos.Desktop.ViewModels.AppRoute.Dashboard);
            }
            else
            {
                // Thrown inside the try so it reaches the same translated error path as a server
                // failure.
                throw new System.InvalidOperationException(Galvotec.Pos.Desktop.Resources.Strings.Device_Invalid);
            }
        }
        catch (System.Exception ex)
        {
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
        // Back returns to the school code step rather than the previous page.
        return Ctx.Navigator.ToSetupAsync();
    }

    public bool HandleText(string text)
    {
        return Pin.HandleText(text);
    }

    public override bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        return Pin.HandleKey(key);
    }
}
