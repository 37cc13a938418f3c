/*
 * Keeps the observable collection of currently shown dialog view models, which DialogService adds
 * to and removes from.
 */
using System.Collections.ObjectModel;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Açık dialogların listesi.</summary>
public sealed class DialogHost : IDialogHost
{
    private readonly ObservableCollection<DialogViewModel> _dialogs = new();

    public ObservableCollection<DialogViewModel> Dialogs => _dialogs;
}
