namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>
/// Donanım parmak izi için okunan ham (henüz normalize edilmemiş) donanım verisi.
/// </summary>
/// <remarks>
/// Değerler boş / placeholder olabilir — normalizasyon
/// <see cref="HardwareFingerprint" /> içindedir.
/// <see cref="TpmEkPublic" />: non-null = TPM 2.0 EK; <c>null</c> = TPM yok.
/// </remarks>
public sealed record HardwareInfo
{
    /// <summary>Anakart / ürün seri numarası (ör. Win32_BaseBoard).</summary>
    public string? BoardSerial { get; init; }

    /// <summary>SMBIOS sistem UUID'si.</summary>
    public string? SystemUuid { get; init; }

    /// <summary>İşlemci kimliği (CPUID).</summary>
    public string? CpuId { get; init; }

    /// <summary>Sistem diski seri numarası.</summary>
    public string? SystemDiskSerial { get; init; }

    /// <summary>BIOS seri numarası.</summary>
    public string? BiosSerial { get; init; }

    /// <summary>TPM 2.0 EK açık anahtarı (ham bayt); <c>null</c> = TPM mevcut değil.</summary>
    public byte[]? TpmEkPublic { get; init; }

    /// <summary>Hostun NETBIOS / bilgisayar adı.</summary>
    public string? MachineName { get; init; }

    /// <summary>İşletim sistemi sürümü.</summary>
    public string? OsVersion { get; init; }

    /// <summary>VM ipuçları — bileşenlerden bağımsız okunur.</summary>
    public VirtualMachineInfo Vm { get; init; } = VirtualMachineInfo.None;
}

/// <summary>
/// Sanal makine ipucu — eşleşmeyi etkilemez.
/// </summary>
public sealed record VirtualMachineInfo(bool IsVirtual, string? Hint)
{
    /// <summary>
    /// Shared default for "no VM hint", used when a reader sets nothing.
    /// </summary>
    public static VirtualMachineInfo None { get; } = new(false, null);
}

/// <summary>
/// Bileşen adı sabitleri — <see cref="HardwareFingerprint" /> sözlük anahtarları.
/// </summary>
public static class ComponentNames
{
    /// <summary>
    /// These strings are hashed into each component value and used as dictionary keys, so renaming
    /// one changes every stored fingerprint.
    /// </summary>
    public const string Board = "board";
    public const string SystemUuid = "uuid";
    public const string Cpu = "cpu";
    public const string Disk = "disk";
    public const string Bios = "bios";
    /// <summary>
    /// The TPM key is kept under its own name so a machine without TPM simply lacks this key rather
    /// than storing a placeholder.
    /// </summary>
    public const string Tpm = "tpm";

    /// <summary>
    /// Bileşen adlarının tamamı, sabit sırada (board, uuid, cpu, disk, bios, tpm).
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Board, SystemUuid, Cpu, Disk, Bios, Tpm];
}
