using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Tüm sayfa ViewModel'lerine constructor injection ile verilen servis paketi.
/// </summary>
public sealed record PageContext(
    IPosApi Api,
    ISessionContext Session,
    INavigator Navigator,
    IDialogService Dialogs,
    IErrorHandler Errors,
    IConnectionMonitor Connection,
    IApprovalService Approvals,
    IUiDispatcher Ui);
