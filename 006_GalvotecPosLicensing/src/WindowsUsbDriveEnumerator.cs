using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Windows implementation of <see cref="IUsbDriveEnumerator"/>. Walks WMI via
/// System.Management (no P/Invoke, no native code) to gather each USB drive's
/// drive letters, the parent device's serial, its labels and its model name.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class WindowsUsbDriveEnumerator : IUsbDriveEnumerator
{
    private readonly ILogger _logger;

    public WindowsUsbDriveEnumerator(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Returns one entry per drive letter, so a disk with two mounted partitions gives two entries
    /// with the same serial and model. Any WMI failure is logged and ends the walk, and the entries
    /// gathered so far are still returned.
    /// </summary>
    public IReadOnlyList<UsbDriveInfo> Enumerate()
    {
        var results = new List<UsbDriveInfo>();
        // The labels are gathered before the disk query and inside their own try, so a failed
        // entity query leaves the map empty without stopping enumeration.
        var diskLabels = GetPhysicalDiskLabels();

        try
        {
            using var diskSearcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_DiskDrive WHERE InterfaceType = 'USB'");

            foreach (ManagementObject disk in diskSearcher.Get())
            using (disk)
            {
                var deviceId = disk["DeviceID"]?.ToString();
                if (deviceId is null) continue;

                // The PNP path's last segment can carry a trailing '&' suffix; strip it
                // before looking up the labels.
                var rawPnp = disk["PNPDeviceID"]?.ToString();
                string? instanceId = NormaliseBusPath(rawPnp);
                // When normalising yields null, the trimmed raw PNP id is used as the serial, so
                // the serial is null only when WMI gives no PNP id.
                string? parentSerial =
                    instanceId ?? disk["PNPDeviceID"]?.ToString()?.Trim();

                string? friendlyName = null;
                string? vendorDescription = null;
                if (instanceId is not null && diskLabels.TryGetValue(instanceId, out var labels))
                {
                    (friendlyName, vendorDescription) = labels;
                }

                // A disk with no mounted partition yields no letters and so adds nothing to the
                // results.
                foreach (var driveLetter in ResolveDriveLetters(deviceId))
                {
                    results.Add(new UsbDriveInfo(
                        driveLetter,
                        parentSerial,
                        friendlyName,
                        vendorDescription,
                        disk["Model"]?.ToString()));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "USB drive enumeration failed.");
        }

        return results;
    }

    private IEnumerable<string> ResolveDriveLetters(string diskDeviceId)
    {
        var letters = new List<string>();
        // WMI object paths need backslashes doubled, so "\\.\PHYSICALDRIVE1" is written as
        // "\\\\.\\PHYSICALDRIVE1" inside the quoted key.
        var sanitised = diskDeviceId.Replace("\\", "\\\\");

        using var partitionSearcher = new ManagementObjectSearcher(
            "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + sanitised + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");

        foreach (ManagementObject partition in partitionSearcher.Get())
        using (partition)
        {
            var partitionId = partition["DeviceID"]?.ToString();
            if (partitionId is null) continue;

            using var logicalSearcher = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId +
                "'} WHERE AssocClass = Win32_LogicalDiskToPartition");

            foreach (ManagementObject logical in logicalSearcher.Get())
            using (logical)
            {
                var letter = logical["DeviceID"]?.ToString();
                // The logical DeviceID is a bare letter such as "E:", and the trailing backslash
                // makes it "E:\".
                if (!string.IsNullOrEmpty(letter)) letters.Add(letter + "\\");
            }
        }

        return letters;
    }

    /// <summary>
    /// Maps the USB PNP ids ("USB\VID_xxxx&amp;PID_xxxx\SERIAL") of disk-drive entities to a
    /// pair of upper-cased labels. Lookups are case-insensitive.
    /// </summary>
    private Dictionary<string, (string? FriendlyName, string? VendorDescription)> GetPhysicalDiskLabels()
    {
        // If one key appears on several entities, TryAdd keeps the first one and does not throw.
        var labels = new Dictionary<string, (string?, string?)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var entitySearcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'DiskDrive'");

            foreach (ManagementObject entity in entitySearcher.Get())
            using (entity)
            {
                var pnp = entity["DeviceID"]?.ToString();
                if (pnp is null) continue;
                var match = UsbPnpRegex().Match(pnp);
                if (!match.Success) continue;
                labels.TryAdd(match.Groups["vid"].Value,
                    new(match.Groups["serial"].Value.ToUpperInvariant(),
                        match.Groups["pid"].Value.ToUpperInvariant()));
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "WMI Win32_PnPEntity query failed."); }

        return labels;
    }

    /// <summary>
    /// Takes the last segment of a USB PNP path and cuts it at the first '&amp;', leaving the
    /// serial. Returns null when the result is shorter than six characters or the '&amp;' sits
    /// at index 1.
    /// </summary>
    internal static string? NormaliseBusPath(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var serial = raw.Split('\\').LastOrDefault();
        if (string.IsNullOrEmpty(serial)) return null;
        // For example, "4C5300&0" cuts at index 6 to give "4C5300". A segment with no '&' is kept
        // whole, and a leading '&' (index 0) also leaves the segment uncut.
        int forkStart = serial.IndexOf('&');
        string candidate = forkStart > 0 ? serial[..forkStart] : serial;
        // Candidates under six characters return null, and so does an '&' at index 1, whose
        // one-character candidate would already fail the length test.
        if (candidate.Length < 6 || forkStart == 1) return null;
        return candidate;
    }

    [GeneratedRegex(@"^USB\\VID_(?<vid>[0-9A-Fa-f]{4})&PID_(?<pid>[0-9A-Fa-f]{4})\\(?<serial>[^\\&]+)$")]
    private static partial Regex UsbPnpRegex();
}
