namespace Galvotec.Pos.Data;

/// <summary>Default names of the server's data location.</summary>
public static class DefaultEnvironment
{
    /// <summary>
    /// Folder of the server's data under Galvotec in CommonApplicationData (or under the content
    /// root when run interactively); the setup tools keep their settings in the same folder.
    /// </summary>
    public const string DatabaseFile = "Pos";
}
