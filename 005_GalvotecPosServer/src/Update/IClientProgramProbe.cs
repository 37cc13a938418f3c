/*
 * Reports whether the desktop client program is currently running.
 */
namespace Galvotec.Pos.Server.Update;

public interface IClientProgramProbe
{
    bool IsDesktopRunning();
}
