using System.Security.AccessControl;
using System.Security.Principal;

namespace Galvotec.Update;

public static class SecureDirectory
{
    // When updater runs as SYSTEM, lock the directory down to SYSTEM + Administrators.
    // Normal inherited ACL when running outside SYSTEM.
    public static void EnsureSystemOnly(string dir)
    {
        // The directory is created on every platform, even where no ACL is applied.
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var me = WindowsIdentity.GetCurrent();
            // Only a SYSTEM process narrows the ACL; other accounts keep inherited permissions.
            if (!me.IsSystem)
            {
                return;
            }

            var security = new DirectorySecurity();
            // Protects against inheritance and discards inherited rules, so only the two rules
            // below remain.
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                // Inheritance flags push FullControl to every subfolder and file created later.
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            // Replaces the directory's access rules; entries added by others are dropped.
            new DirectoryInfo(dir).SetAccessControl(security);
        }
        catch (Exception ex) when (IsAclFailure(ex))
        {
            // Tightening must not break install: filesystem may not support ACL,
            // or ACL may be set by another principal. Existing dir untouched.
        }
    }

    /// <summary>
    /// Only these types are swallowed; other exceptions still abort the caller.
    /// </summary>
    private static bool IsAclFailure(Exception ex) =>
        ex is UnauthorizedAccessException or InvalidOperationException or IOException or
            IdentityNotMappedException;
}
