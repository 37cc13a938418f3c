using Galvotec.Pos.Contracts.Health;

namespace Galvotec.Pos.Server.Health;

/// <summary>Disk probe for the health aggregate.</summary>
public static class DiskProbe
{
    /// <summary>Space of the drive that holds the data directory; logs and backups measured in a traversal that tolerates a concurrently deleted file.</summary>
    public static HealthDiskDto Measure(string dataDirectory, string backupsDirectory)
    {
        // Resolving to a full path first gives a relative data directory a drive root; the drive's
        // total and free space then cover every folder on it, not only this one.
        var root = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataDirectory))!);
        var total = root.TotalSize;
        var free = root.AvailableFreeSpace;
        // Integer division truncates sizes to whole MB, so 1,572,864 bytes shows as 1 MB.
        return new HealthDiskDto
        {
            Drive = root.Name.TrimEnd('\\'),
            TotalMb = total / (1024 * 1024),
            FreeMb = free / (1024 * 1024),
            UsedPercent = total <= 0 ? 0 : Math.Round(100.0 * (total - free) / total, 1),
            LogsMb = FolderBytes(Path.Combine(dataDirectory, "logs")) / (1024 * 1024),
            BackupsMb = FolderBytes(backupsDirectory) / (1024 * 1024)
        };
    }

    /// <summary>Total size of the files directly in one folder. A file deleted in the meantime does not throw.</summary>
    public static long FolderBytes(string path)
    {
        // An IO or access error during enumeration makes the whole folder report 0, not a partial
        // sum.
        try
        {
            return Directory.Exists(path)
                ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(f => f.Length)
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
