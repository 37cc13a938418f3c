namespace Galvotec.Pos.Server.Services;

/// <summary>The backup folder under the data directory, registered once at start.</summary>
public sealed class BackupDirectory(string path)
{
    public string Path { get; } = path;
}
