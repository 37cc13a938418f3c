using System;
using System.IO;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Options for the startup integrity check of an installed program.
/// </summary>
public sealed record StartupIntegrityOptions
{
    /// <summary>Directory that contains the install tree to verify.</summary>
    public required string BaseDirectory { get; init; }

    /// <summary>Manifest <c>Component</c> claim expected in the manifest payload.</summary>
    public string Component { get; init; } = CanonicalJson.EmptyComponent;

    /// <summary>File name of the signed manifest document inside
    /// <see cref="BaseDirectory"/>.</summary>
    public string ManifestFileName { get; init; } = IntegrityManifest.DefaultFileName;

    /// <summary>Whether the host is a debug build.</summary>
    public bool IsDebugBuild { get; init; }

    /// <summary>True for the production / beta channel.</summary>
    public bool ProductionChannel { get; init; }

    /// <summary>The key ring the manifest signature is verified against.</summary>
    public LicenseKeyRing KeyRing { get; init; }

    /// <summary>Whether to run the Authenticode probe. Defaults to true.</summary>
    public bool CheckAuthenticode { get; init; } = true;

    /// <summary>Whether to run the debugger probe. Defaults to true.</summary>
    public bool CheckDebugger { get; init; } = true;

    /// <summary>Probe the host process for a debugger: <c>(true, kind)</c> on pass,
    /// <c>(false, kind)</c> on detection. When null the check is skipped.</summary>
    public Func<(bool Pass, string Kind)>? DebuggerProbe { get; init; }

    /// <summary>Probe the host executable's Authenticode status: <c>(true, kind)</c> on pass,
    /// <c>(false, kind)</c> on failure. When null the check is skipped.</summary>
    public Func<(bool Pass, string Kind)>? AuthenticodeProbe { get; init; }
}
