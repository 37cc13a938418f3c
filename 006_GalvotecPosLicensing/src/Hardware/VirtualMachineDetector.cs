/*
 * Decides whether a probe string comes from a virtual machine guest. It upper-cases the text and
 * searches it for fixed markers in array order. The first marker found decides which kind name is
 * reported.
 */
namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>Recognizes KVM / Hyper-V / Parallels / VMware / VirtualBox guests from a probe string.</summary>
public static class VirtualMachineDetector
{
    /// <summary>
    /// Order matters because the first hit wins, and several needles map to the same kind. Needles
    /// are written in upper case to match the upper-cased text.
    /// </summary>
    private static readonly (string Needle, string Name)[] Markers =
    [
        ("QEMU", nameof(VirtualMachineKind.KvmQemu)),
        ("VIRTUAL MACHINE", nameof(VirtualMachineKind.HyperV)),
        ("HYPER-V", nameof(VirtualMachineKind.HyperV)),
        ("VIRTUAL HD", nameof(VirtualMachineKind.HyperV)),
        ("BOCHS", nameof(VirtualMachineKind.KvmQemu)),
        ("OVMF", nameof(VirtualMachineKind.KvmQemu)),
        ("SEABIOS", nameof(VirtualMachineKind.KvmQemu)),
        ("HARDWARE ID-3074189A", nameof(VirtualMachineKind.KvmQemu)),
        ("PARALLELS", nameof(VirtualMachineKind.Parallels)),
        ("VMWARE", nameof(VirtualMachineKind.VMware)),
        ("VIRTUALBOX", nameof(VirtualMachineKind.VirtualBox)),
    ];

    public static VirtualMachineInfo Classify(string? probeText)
    {
        // Null or blank probe text is reported as no virtual machine.
        if (string.IsNullOrWhiteSpace(probeText))
        {
            return VirtualMachineInfo.None;
        }

        var text = probeText.ToUpperInvariant();
        foreach (var (needle, name) in Markers)
        {
            // A marker counts anywhere inside the text, including inside a longer word.
            if (text.Contains(needle))
            {
                return new VirtualMachineInfo(true, name);
            }
        }

        return VirtualMachineInfo.None;
    }
}
