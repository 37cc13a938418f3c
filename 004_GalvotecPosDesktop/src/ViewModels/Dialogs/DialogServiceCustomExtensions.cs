using System.Threading.Tasks;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Kendi karttan sonuç alan dialoglar için. Sahte servislerde
/// null döner — çağıran zorlanamaz yollara ismiyle düşmeli.</summary>
public static class DialogServiceCustomExtensions
{
    /// <summary>
    /// Only the concrete DialogService can show a custom dialog; any other implementation resolves
    /// to default at once, so callers must treat null as "no result".
    /// </summary>
    public static Task<T?> ShowCustomAsync<T>(
        this IDialogService dialogs, DialogViewModel<T> dialog)
        => dialogs is DialogService d
            ? d.ShowAsync(dialog)
            : Task.FromResult<T?>(default);
}
