/*
 * Signs a user in by PIN for the close-out purpose with this device's stored credentials, and
 * signs that session out again. SignInAsync loads the device credentials and fetches the device's
 * login users. It takes the only user or asks the operator to pick one by name, asks for a PIN,
 * and passes the close-out login response to the shared session context. IsActive records that
 * this class opened the session, and EndAsync uses it. Exceptions raised after the credentials
 * load go to the error handler and give false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Licensing;

/// <summary>Sign-in by PIN for closing out.</summary>
public sealed class CloseOutSession : ICloseOutSession
{
    private readonly IPosApi api;
    private readonly ISessionContext session;
    private readonly IDialogService dialogs;
    private readonly IDeviceCredentialStore device;
    private readonly IErrorHandler errors;

    public CloseOutSession(IPosApi api, ISessionContext session, IDialogService dialogs, IDeviceCredentialStore device, IErrorHandler errors)
    {
        this.api = api;
        this.session = session;
        this.dialogs = dialogs;
        this.device = device;
        this.errors = errors;
    }

    public bool IsActive { get; private set; }

    public async Task<bool> SignInAsync(string reason, CancellationToken ct)
    {
        // Skips all prompts while an earlier close-out sign-in is still live. Also checking
        // session.IsAuthenticated means a session signed out elsewhere, with IsActive left true,
        // prompts again.
        if (IsActive && session.IsAuthenticated) return true;

        await device.LoadAsync(ct);
        var dev = device.Current;
        // Without stored device credentials no PIN login can be built, so this fails before any
        // dialog is shown.
        if (dev is null) return false;

        try
        {
            var users = await api.GetLoginUsersAsync(dev, ct);
            if (users.Count == 0) return false;

            LoginUserDto? chosen;
            if (users.Count == 1) chosen = users[0];
            else
            {
                var name = await dialogs.AskReasonAsync(baa.gaz.Bjt(), users.Select(u => u.Name).ToList(), true);
                if (string.IsNullOrEmpty(name)) return false;
                // Matches after trimming and ignoring case: " cashier 2" picks "Cashier 2". If
                // names collide, the first user in the list wins.
                chosen = users.FirstOrDefault(u => string.Equals(u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (chosen is null) return false;
            }

            var pin = await dialogs.AskSecretPinAsync(baa.gaz.BjU(), reason);
            if (string.IsNullOrEmpty(pin)) return false;

            var response = await api.PinLoginAsync(new PinLoginRequest
            {
                DeviceId = dev.DeviceId,
                DeviceSecret = dev.DeviceSecret,
                Pin = pin,
                UserId = chosen.Id,
                Purpose = LoginPurpose.CloseOut,
            }, ct);
            session.SignIn(response);
            // Set only after session.SignIn returns, so a thrown login leaves IsActive false.
            IsActive = true;
            return true;
        }
        catch (Exception ex)
        {
            await errors.HandleAsync(ex, baa.gaz.Bju());
            return false;
        }
    }

    public Task EndAsync()
    {
        // Signs out only a session this class opened, leaving any other sign-in untouched.
        if (IsActive) session.SignOut();
        IsActive = false;
        return Task.CompletedTask;
    }
}
