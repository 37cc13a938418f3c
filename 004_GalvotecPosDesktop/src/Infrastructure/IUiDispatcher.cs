namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Runs work on the UI thread.</summary>
public interface IUiDispatcher
{
    bool CheckAccess();

    void Post(Action action);
}
