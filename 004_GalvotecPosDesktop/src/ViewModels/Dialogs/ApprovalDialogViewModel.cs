/*
 * Asks for a PIN of at least four characters, checks it on the server for the given permission,
 * and on success completes the dialog with that PIN. A failed check shows the translated error and
 * clears the PIN for retyping, while IsBusy blocks repeated submits during the request.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Yetkili onayı diyaloğu: girilen PIN istenen izin için sunucuda doğrulanır.
/// Sonuç = doğrulanan PIN; çağıran eylemi bununla çalıştırır.
/// </summary>
public sealed class ApprovalDialogViewModel : DialogViewModel<string>
{
    private readonly IPosApi _api;

    public ApprovalDialogViewModel(IPosApi api, Permission permission, string actionText)
        : base(Strings.Approval_Title)
    {
        _api = api;
        Permission = permission;
        ActionText = actionText;
        PermissionName = PermissionNames.Of(permission);
        Pin.Submitted += (_, _) => Accept();
    }

    public PinPadModel Pin { get; } = new(maxLength: 8);

    public Permission Permission { get; }
    public string ActionText { get; }
    public string PermissionName { get; }

    /// <summary>
    /// It is async void because it overrides a void method, so API failures are handled here in the
    /// catch block.
    /// </summary>
    public override async void Accept()
    {
        if (IsBusy) return;
        if (Pin.Value.Length < 4)
        {
            Error = Strings.Pin_TooShort;
            return;
        }
        IsBusy = true;
        Error = null;
        try
        {
            await _api.VerifyApprovalAsync(new VerifyApprovalRequest { Pin = Pin.Value, Permission = Permission });
            // This is reached only when verification did not throw, so the returned PIN is one the
            // server accepted.
            Close(Pin.Value);
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
            Pin.Clear();
        }
        finally
        {
            IsBusy = false;
        }
    }

    public override bool HandleText(string text) => Pin.HandleText(text);
    public override bool HandleKey(Key key) => Pin.HandleKey(key) || base.HandleKey(key);
}
