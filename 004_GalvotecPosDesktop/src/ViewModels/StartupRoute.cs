namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Açılış denetiminden sonra gidilecek sayfa.</summary>
public enum StartupRoute
{
    SetupChoice,
    Login,
    DeviceRegister,
    ConnectToMain
}
