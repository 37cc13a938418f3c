namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>Sanal makine türleri; <see cref="VirtualMachineDetector"/> ipucu adı olarak adlarını kullanır.</summary>
public enum VirtualMachineKind
{
    KvmQemu,
    HyperV,
    Parallels,
    VMware,
    VirtualBox,
}
