using System.Collections.ObjectModel;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Holds the dialogs that are open, in the order they were opened.</summary>
public interface IDialogHost
{
    ObservableCollection<DialogViewModel> Dialogs { get; }
}
