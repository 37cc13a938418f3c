namespace Galvotec.Pos.Desktop.Services;

/// <summary>A page that is told when it is shown or left, and may refuse to be left.</summary>
public interface INavigationAware
{
    Task OnNavigatedToAsync();

    Task<bool> CanLeaveAsync();

    void OnNavigatedFrom();
}
