/*
 * Runs the customer-accounts step of a screen-capture tour. It logs in by PIN as an admin, using
 * the stored device credentials, and finishes the session. It then opens the customer accounts
 * admin section, starts creating a new account and fills the picker dialog with configured values.
 * Once the command finishes, it navigates to the history view, with pauses between steps.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Sales;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Координатор тура для скриншот-сейшна.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task CaptureCustomersAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shellVm = _services.GetRequiredService<ShellViewModel>();
        var posApi = _services.GetRequiredService<IPosApi>();
        var dialogs = _services.GetRequiredService<IDialogHost>();
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        // PIN-вход администратором.
        var users = await posApi.GetLoginUsersAsync(creds);
        // First throws if no login user has the admin role, which ends the tour before login.
        var pinRequest = new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            UserId = users.First(u => u.RoleName == Roles.Admin).Id,
            Pin = DiagnosticsConfig.Instance.AdminPin,
        };
        var loginResponse = await posApi.PinLoginAsync(pinRequest);
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(loginResponse, true);

        await DelayAsync(900);

        PrepareShell(shellVm);

        // Customers.
        var customersSection = await FindHeaderAsync<CustomerAccountsAdminSection>(navigator, shellVm);
        // When the section header is not found, the method returns right after login.
        if (customersSection != null)
        {
            await NavigateTo(shellVm, DiagnosticsConfig.Instance.CustomersFilter);
            // The command is held unawaited so its picker dialog can be driven below, then awaited
            // once filling is done.
            var createTask = customersSection.NewAccountCommand.ExecuteAsync(null);
            await DelayAsync(800);
            // Only the newest dialog is checked. If it is not a picker, filling is skipped but the
            // command is still awaited.
            if (dialogs.Dialogs.LastOrDefault() is CustomerPickerDialogViewModel picker)
            {
                // Lets the picker's search finish before text is painted and fields are set.
                await picker.SearchTask;
                await DelayAsync(300);
                await PaintStableTextAsync(DiagnosticsConfig.Instance.CustomerCreateName);

                // Create mode is entered before the new name and phone are assigned.
                picker.StartCreateCommand.Execute(null);
                picker.NewName = DiagnosticsConfig.Instance.CustomerTourName;
                picker.NewPhone = DiagnosticsConfig.Instance.CustomerTourPhone;
                await DelayAsync(300);
                await PaintStableTextAsync(DiagnosticsConfig.Instance.CustomerCreateAccountType);
                await picker.CreateCommand.ExecuteAsync(null);
            }
            await createTask;
            await DelayAsync(900);
            await NavigateTo(shellVm, DiagnosticsConfig.Instance.CustomersHistory);
        }
    }
}
