namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>The names every instance of the till shares for its single-instance guard.</summary>
public static class AppInstance
{
    public const string MutexName = SingleInstance.DefaultMutexName;
    public const string ActivationEventName = SingleInstance.DefaultActivateEventName;
}
