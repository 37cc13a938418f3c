using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Galvotec.Update;
using Microsoft.Win32;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Makine izinleri: veri kökü DACL'i, SQL Server'ın yedek klasörüne yazma izni ve lisans durum anahtarı.
/// Hizmetler kimlikleriyle (NT SERVICE\&lt;ad&gt; SID'i) yetkilendirilir.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HostAccess
{
    /// <summary>Registry key the licensing part keeps its sealed state copy in (RegistrySecureStateStore).</summary>
    private const string LicenseStateKey = @"SOFTWARE\Galvotec\Licensing";

    private const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    /// <summary>
    /// Protected DACL on the data root: SYSTEM and Administrators full, the server service modify.
    /// Users may only read the client folder (seed-user and Desktop read the pairing defaults there);
    /// the secrets are DPAPI LocalMachine, so no other account may read them.
    /// </summary>
    public static void RepairDataRoot(string root, string serviceName, Log log)
    {
        var dir = Directory.CreateDirectory(root);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl));
        security.AddAccessRule(Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl));
        security.AddAccessRule(Allow(ServiceSid(serviceName), FileSystemRights.Modify));
        dir.SetAccessControl(security);

        var client = Directory.CreateDirectory(Path.Combine(root, "client"));
        var clientSecurity = client.GetAccessControl();
        clientSecurity.AddAccessRule(Allow(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute));
        client.SetAccessControl(clientSecurity);
        log.Ok($"Veri kökü izinleri yenilendi: {root} (SYSTEM, Yöneticiler, {serviceName}; client klasörü Kullanıcılar okur).");
    }

    /// <summary>SQL Server writes backup files with its own service account, so it needs modify on the folder.</summary>
    public static void GrantSqlBackupAccess(string backupsDir, string sqlServiceName, Log log)
    {
        var dir = Directory.CreateDirectory(backupsDir);
        var security = dir.GetAccessControl();
        security.AddAccessRule(Allow(ServiceSid(sqlServiceName), FileSystemRights.Modify));
        dir.SetAccessControl(security);
        log.Ok($"Yedek klasörü izni verildi: {backupsDir} (NT SERVICE\\{sqlServiceName}).");
    }

    /// <summary>The server service keeps the licence state under HKLM and needs full control of that key.</summary>
    public static void EnsureLicenseStateKey(string serviceName, Log log)
    {
        using var key = Registry.LocalMachine.CreateSubKey(LicenseStateKey, writable: true);
        var security = key.GetAccessControl();
        security.AddAccessRule(new RegistryAccessRule(ServiceSid(serviceName), RegistryRights.FullControl,
            InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        key.SetAccessControl(security);
        log.Ok($"Lisans durum anahtarı hazır: HKLM\\{LicenseStateKey} ({serviceName} tam denetim).");
    }

    private static SecurityIdentifier ServiceSid(string serviceName) => new(UpdaterScheduledTask.ServiceSid(serviceName));

    private static FileSystemAccessRule Allow(IdentityReference who, FileSystemRights rights) =>
        new(who, rights, Inherit, PropagationFlags.None, AccessControlType.Allow);
}
