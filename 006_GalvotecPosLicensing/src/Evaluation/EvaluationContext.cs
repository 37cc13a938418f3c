using Galvotec.Pos.Licensing.Storage;

namespace Galvotec.Pos.Licensing.Evaluation;

public sealed record EvaluationContext
{
    /// <summary>Raw signed license.</summary>
    public required string? SignedLicense { get; init; }

    /// <summary>Components probed from the current machine.</summary>
    public required IReadOnlyDictionary<string, string> CurrentFingerprint { get; init; }

    /// <summary>Loaded state; null when missing.</summary>
    public SecureState? State { get; init; }

    /// <summary>
    /// Only adds a warning to an otherwise usable result; it never locks on its own.
    /// </summary>
    public bool StateMismatch { get; init; }

    /// <summary>
    /// Null means no probe was made. Then neither the lease stretch nor the missing-key checks
    /// apply.
    /// </summary>
    public HardwareKeyProbe? UsbProbe { get; init; }

    /// <summary>True when the host is a virtual machine (e.g. KVM).</summary>
    public bool IsVirtualMachine { get; init; }

    /// <summary>Product this installation runs as; a license with a different <c>product</c> is invalid.</summary>
    public string ExpectedProduct { get; init; } = LicensePayload.ProductLokmo;
}
