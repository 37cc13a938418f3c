namespace Galvotec.Pos.Desktop.Services;

/// <summary>The shell that shows the current page and the lock screen over it.</summary>
public interface INavigationHost
{
    object? CurrentPage { get; set; }

    object? LockScreen { get; set; }
}
