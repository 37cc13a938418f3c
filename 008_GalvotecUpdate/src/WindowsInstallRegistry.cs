/*
 * Implements IInstallRegistry on the 64-bit HKLM view under TrustedDatabaseTarget.KeyPath, so
 * 32-bit and 64-bit processes read and write the same values.
 */
using Microsoft.Win32;

namespace Galvotec.Update;

/// <summary>
/// Gerçek Windows Kayıt Defteri — HKLM (LocalMachine, 64-bit görünüm), HKCU değil.
/// </summary>
public sealed class WindowsInstallRegistry : IInstallRegistry
{
    public string? GetString(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = lm.OpenSubKey(
            TrustedDatabaseTarget.KeyPath);
        // A missing key, a missing value or a non-string value all read as null, just as every
        // read on non-Windows platforms does.
        return key?.GetValue(name) as string;
    }

    /// <summary>HKLM\SOFTWARE'e yazar — yönetici ya da SYSTEM hakkı gerekir.</summary>
    public void SetString(string name, string value)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }
        using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey opens or creates the key; a null result becomes an
        // UnauthorizedAccessException, which EnsureRecordedAsync reports as missing write
        // permission.
        using var key = lm.CreateSubKey(
            TrustedDatabaseTarget.KeyPath)
            ?? throw new UnauthorizedAccessException(
                "Kurulum kaydı açılamadı: HKLM\\" + TrustedDatabaseTarget.KeyPath);
        key.SetValue(name, value, RegistryValueKind.String);
    }
}
