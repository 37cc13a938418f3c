using System;

namespace Galvotec.Pos.Licensing;

/// <summary>The single source of truth for licensing inside the POS process.</summary>
public interface ILicenseGuard
{
    /// <summary>
    /// Current is the last evaluated status; Refresh re-evaluates it and returns the new value.
    /// </summary>
    LicenseStatus Current { get; }
    OperationCapabilities Capabilities { get; }
    LicenseStatus Refresh();
    bool Has(LicenseModule module);
    /// <summary>
    /// Require enforces where Has only asks; callers pick Require when a missing module must stop
    /// the operation.
    /// </summary>
    void Require(LicenseModule module);
    void RequireCapability(Func<OperationCapabilities, bool> capability, string deniedMessage);
    /// <summary>
    /// Returns false when no key is available for the module; key is only meaningful on true.
    /// </summary>
    bool TryGetModuleKey(LicenseModule module, out byte[] key);
}
