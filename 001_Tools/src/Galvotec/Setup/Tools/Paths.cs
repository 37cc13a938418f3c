namespace Galvotec.Setup.Tools;

/// <summary>Kurulum aracının sabit yolları: %ProgramData%\GALVOTEC ve kullanıcının Desktop ayarı.</summary>
public static class Paths
{
    /// <summary>%ProgramData%\GALVOTEC; the variable is read first, then the known folder.</summary>
    public static string ProgramDataRoot => Path.Combine(
        Environment.GetEnvironmentVariable("ProgramData")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GALVOTEC");

    /// <summary>Markers of the setup steps that are done once (set-admin-pin).</summary>
    public static string StateDir => Path.Combine(ProgramDataRoot, "state");

    /// <summary>
    /// The file the Desktop loads its settings from (%LocalAppData%\Galvotec\Pos\settings.json); the folder
    /// may not exist yet, seed-user creates it.
    /// </summary>
    public static string UserSettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Galvotec", "Pos", "settings.json");
}
