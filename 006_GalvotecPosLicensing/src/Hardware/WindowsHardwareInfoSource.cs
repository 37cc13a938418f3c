/*
 * Collects the raw hardware identifiers of a Windows host into one HardwareInfo record: several
 * WMI values, the TPM endorsement key blob, the machine name, the OS version and virtual-machine
 * hints. Every WMI lookup goes through one helper that returns the first non-blank value, trimmed,
 * or null when nothing is found or the query throws. The system disk serial follows the Windows
 * drive through its partitions to the physical disk, and falls back to a broader media query. The
 * VM hints are four more WMI strings, joined and handed to a classifier.
 */
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>
/// Windows üzerinde donanım bilgisini okur.
/// </summary>
/// <remarks>
/// Kaynaklar: <c>WMI</c>, <see cref="TpmEk" /> (TPM 2.0 EK açık anahtarı), bilgisayar adı,
/// işletim sistemi sürümü ve VM ipuçları. Okunamayan bileşen <c>null</c> kalır.
/// Değerleri sadece ham döndürür — normalize / hash işlemi
/// <see cref="HardwareFingerprint" /> içindedir.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareInfoSource : IHardwareInfoSource
{
    private readonly ILogger _logger;

    /// <param name="logger">
    /// Opsiyonel; <c>null</c> ise <see cref="NullLogger" />.
    /// </param>
    public WindowsHardwareInfoSource(ILogger? logger = null)
        => _logger = logger ?? NullLogger.Instance;

    /// <summary>
    /// Each field is read on its own, so a failed WMI query leaves only that field null and the
    /// rest of the record is still filled.
    /// </summary>
    public HardwareInfo Read()
    {
        return new HardwareInfo
        {
            BoardSerial = Read("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
            SystemUuid = Read("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
            CpuId = Read("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
            SystemDiskSerial = ReadSystemDiskSerial(),
            BiosSerial = Read("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"),
            TpmEkPublic = WindowsBinding.TryReadEkPublicBlob(_logger),
            MachineName = Environment.MachineName,
            OsVersion = Environment.OSVersion.VersionString,
            Vm = ReadVirtualMachineInfo()
        };
    }

    /// <summary>
    /// Stops at the first instance whose property is non-blank, so later instances are ignored; on
    /// a multi-processor host, for example, only the first usable ProcessorId is used. An exception
    /// is logged at debug level and turned into null, so callers treat an unreadable value the same
    /// as an absent one.
    /// </summary>
    private string? Read(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    var value = obj[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "donanim okuma basarissiz: {Query}", query);
        }

        return null;
    }

    /// <summary>
    /// Windows'un kurulu olduğu sürücü → bölüm → fiziksel disk zincirinden disk seri numarası;
    /// bulunamazsa <c>Win32_PhysicalMedia</c>'ya düşer.
    /// </summary>
    private string? ReadSystemDiskSerial()
    {
        try
        {
            // For a Windows folder on C:, the path root is "C:\" and the trim makes it "C:", the
            // form that the DeviceID in the association query below is written in.
            var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                             ?? @"C:\";
            var systemDrive = systemRoot.TrimEnd('\\');

            using var partitions =
                new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} " +
                    "WHERE AssocClass=Win32_DiskPartition ResultRole=Antecedent");
            foreach (ManagementObject partition in partitions.Get())
            {
                using (partition)
                {
                    var deviceId = partition["DeviceID"]?.ToString();
                    if (deviceId is null)
                    {
                        continue;
                    }

                    using var disks =
                        new ManagementObjectSearcher(
                            $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{deviceId}'}} " +
                            "WHERE AssocClass=Win32_DiskDriveToDiskPartition ResultRole=Antecedent");
                    // The first drive behind any partition of the system drive that has a
                    // non-blank serial wins.
                    foreach (ManagementObject disk in disks.Get())
                    {
                        using (disk)
                        {
                            var serial = disk["SerialNumber"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(serial))
                            {
                                return serial.Trim();
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "OS sistem disk seri cozumlenemedi (Win32_LogicalDisk/Win32_DiskPartition zinciri)");
        }

        // Reached when the association chain gives no serial or throws; this query takes the first
        // non-blank serial of any physical media, which need not be the system disk.
        return Read("SELECT SerialNumber FROM Win32_PhysicalMedia", "SerialNumber");
    }

    private VirtualMachineInfo ReadVirtualMachineInfo()
    {
        var hints = new[]
        {
            Read("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer"),
            Read("SELECT Model FROM Win32_ComputerSystem", "Model"),
            Read("SELECT Version FROM Win32_BIOS", "Version"),
            Read("SELECT Manufacturer FROM Win32_BaseBoard", "Manufacturer")
        };
        // Missing hints are dropped before joining, so the classifier gets only real values
        // separated by " | ", or an empty string when all four reads fail.
        return VirtualMachineDetector.Classify(string.Join(" | ", hints.Where(p => p is not null)));
    }
}
