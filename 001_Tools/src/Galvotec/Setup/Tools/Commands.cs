/*
 * Names the two client modes and the setup commands as plain enums; this file holds no logic that
 * handles them.
 */
namespace Galvotec.Setup.Tools;

public enum ClientMode { Main, Terminal }

public enum SetupCommand
{
    ConfigureServer,
    PairClient,
    SeedUser,
    ConfigureTerminal,
    TuneSql,
    SetAdminPin,
    WaitHealth,
    InstallService,
    UninstallService,
    StartService,
    StopService,
    Purge,
    RepairPermissions,
    OpenUninstall,
    UpdaterRecover
}
