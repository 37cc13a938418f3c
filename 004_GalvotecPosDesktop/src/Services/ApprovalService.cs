using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Yetki gerektiren iş akışının tek giriş noktası. Onay gerekmiyorsa PIN penceresi açılmadan
/// işlem doğrudan çalıştırılır.
///
/// Sunucu `approval_required` dönerse (ve PIN henüz sorulmadıysa) ya da `approval_invalid`
/// dönerse istemci PIN ister ve işlemi bir kez yeniden dener.
/// </summary>
public sealed class ApprovalService : IApprovalService
{
    private readonly ISessionContext _session;

    private readonly IDialogService _dialogs;

    public ApprovalService(ISessionContext session, IDialogService dialogs)
    {
        _session = session;
        _dialogs = dialogs;
    }

    public async Task<ApprovalResult<T>> RunAsync<T>(
        Permission permission,
        string actionText,
        Func<string?, Task<T>> operation,
        bool forceApproval = false)
    {
        string? pin = null;
        // The first attempt asks for a PIN only when forced or when the session says the
        // permission needs approval; otherwise the operation runs with a null PIN.
        if (forceApproval || _session.NeedsApproval(permission))
        {
            pin = await _dialogs.RequestApprovalAsync(permission, actionText);
            // Closing the PIN window returns Cancelled, so the operation never runs.
            if (pin is null)
            {
                return ApprovalResult<T>.Cancelled;
            }
        }

        try
        {
            return new ApprovalResult<T>(Completed: true, Value: await operation(pin));
        }
        // Onay istenmiş ama PIN sorulmamışsa ya da girilen PIN geçersizse PIN yeniden istenir.
        catch (ApiException e) when (e.IsApprovalRequired && pin is null || e.IsApprovalInvalid)
        {
            pin = await _dialogs.RequestApprovalAsync(permission, actionText);
            if (pin is null)
            {
                return ApprovalResult<T>.Cancelled;
            }

            // Only one retry: a second failure, including another invalid PIN, is not caught.
            return new ApprovalResult<T>(Completed: true, Value: await operation(pin));
        }
    }
}
