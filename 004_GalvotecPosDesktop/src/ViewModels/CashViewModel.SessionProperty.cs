/*
 * Holds the cash session shown on the page; the generated property raises change notifications
 * when it is replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class CashViewModel : PageViewModel
{
    [ObservableProperty] public partial CashSessionDto? Session { get; set; }
}
