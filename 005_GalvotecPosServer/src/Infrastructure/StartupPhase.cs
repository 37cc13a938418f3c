/*
 * Lists five startup phases; Starting, being first, is the default value.
 */
namespace Galvotec.Pos.Server.Infrastructure;

public enum StartupPhase
{
    Starting,
    WaitingForDatabase,
    Initializing,
    Ready,
    Failed
}
