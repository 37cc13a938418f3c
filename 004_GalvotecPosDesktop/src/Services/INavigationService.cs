namespace Galvotec.Pos.Desktop.Services;

/// <summary>The page navigator under the name the capture tour uses; it is <see cref="INavigator"/>.</summary>
public interface INavigationService : INavigator
{
}
