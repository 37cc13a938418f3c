using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galvotec.Update;

/// <summary>
/// Repair changes nothing when FindLinks reports any link. Every owner or ACL change goes through a
/// handle that is opened without following links.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstallFolderGuard : IInstallFolderGuard
{
    /// <summary>SYSTEM (LocalSystem updater and the Windows Update service).</summary>
    public static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>Builtin administrators (an elevated administrator's token).</summary>
    public static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>Builtin users, including Authenticated Users.</summary>
    public static readonly SecurityIdentifier Users =
        new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>NT SERVICE\TrustedInstaller: a legitimate owner after a servicing run.</summary>
    public static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    private static readonly SecurityIdentifier CreatorOwner =
        new(WellKnownSidType.CreatorOwnerSid, null);

    private static readonly SecurityIdentifier CreatorGroup =
        new(WellKnownSidType.CreatorGroupSid, null);

    /// <summary>Write, modify, create entries, create subfolders and delete contents.</summary>
    public const int WriteMask = 0x520D0156;

    private readonly bool _onlyWhenElevated;
    private readonly HashSet<SecurityIdentifier> _trusted;
    private readonly Func<string, bool?> _persistentAcls;

    /// <summary>Sides that may hold the install root without an override: SYSTEM, administrators and the installer.</summary>
    public WindowsInstallFolderGuard(
        bool onlyWhenElevated = true,
        IEnumerable<SecurityIdentifier>? extraTrusted = null,
        Func<string, bool?>? persistentAcls = null)
    {
        // Without elevation SetSecurityInfo would be refused, so by default
        // the guard only acts in an elevated run. Tests turn this off.
        _onlyWhenElevated = onlyWhenElevated;
        // Only these three and extraTrusted may own an entry or hold write rights without being
        // reported. CREATOR OWNER and CREATOR GROUP are handled separately in WritableReason.
        _trusted = [LocalSystem, Administrators, TrustedInstaller];
        foreach (var sid in extraTrusted ?? [])
            _trusted.Add(sid);
        // Tests can inject the volume check. The default asks Windows.
        _persistentAcls = persistentAcls ?? VolumeHasPersistentAcls;
    }

    /// <summary>The root and every directory the updater executes from.</summary>
    public static IReadOnlyList<string> CheckedDirectories(string installRoot) => new[]
    {
        installRoot,
        Path.Combine(installRoot, "Tools"),
        UpdaterSelfUpdate.TargetDirectory(installRoot),
        Path.Combine(installRoot, "Tools", "SetupTools"),
        UpdaterSelfUpdate.PayloadDirectory(installRoot),
    };

    public static bool IsElevated()
    {
        using var current = WindowsIdentity.GetCurrent();
        // SYSTEM counts as elevated without the administrator role check.
        return current.IsSystem
            || new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The first grant with write rights held by a side outside the trusted
    /// set, null when no rule gives such a side write rights. Deny rules take
    /// no part: access is what an allow says.
    /// </summary>
    public static string? WritableReason(
        RawSecurityDescriptor sd,
        IReadOnlySet<SecurityIdentifier> trusted)
    {
        // An untrusted owner is reported first, even with no write grant, because an owner can
        // rewrite the DACL. A null owner is not reported here.
        var owner = sd.Owner;
        if (owner != null && !trusted.Contains(owner))
            return $"sahibi {Name(owner)} (izinleri değiştirebilir)";

        // A null DACL grants everyone full access, unlike an empty DACL, which grants nothing.
        if (sd.DiscretionaryAcl is null)
            return "erişim listesi yok (herkes yazabilir)";

        foreach (var ace in sd.DiscretionaryAcl)
        {
            // Deny and object-specific ACEs are skipped. Only a plain allow rule can grant.
            if (ace is not CommonAce { AceQualifier: AceQualifier.AccessAllowed } allowed)
                continue;
            // Read and execute passes this test: 0x001200A9 & 0x520D0156 is 0.
            if ((allowed.AccessMask & WriteMask) == 0)
                continue;
            var sid = allowed.SecurityIdentifier;
            // CREATOR OWNER and CREATOR GROUP grant nothing on this entry. Children receive such a
            // rule under their creator's own SID.
            if (trusted.Contains(sid) || sid == CreatorOwner || sid == CreatorGroup)
                continue;
            // Only the first matching rule is named. Its mask is shown as eight hex digits.
            return $"{Name(sid)} yazabilir (0x{allowed.AccessMask:X8})";
        }

        return null;
    }

    /// <summary>
    /// Reparse points anywhere under a checked directory; a link under an
    /// untrusted name is how SetupTools or an update could be diverted, and a
    /// layer that is not checked keeps a link a later run follows.
    /// </summary>
    public static IReadOnlyList<string> FindLinks(string installRoot)
    {
        var links = new List<string>();
        // This pass looks only at the five checked directories themselves, not at what lies under
        // them.
        foreach (var directory in CheckedDirectories(installRoot))
            try
            {
                var info = new DirectoryInfo(directory);
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    links.Add(directory + ": yönlendirme noktası (junction/sembolik bağ)");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Unreadable attributes count as a finding, so Repair refuses rather than
                // guessing.
                links.Add(directory + ": öznitelikleri okunamadı (" + e.Message + ")");
            }

        // A linked checked directory ends the scan here, so the walk below never descends through
        // it.
        if (links.Count > 0)
            return links;

        var tools = Path.Combine(installRoot, "Tools");
        if (!Directory.Exists(tools))
            return links;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(tools));
        // AttributesToSkip defaults to Hidden | System. Setting it to None makes hidden and system
        // entries count as well.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
        };
        // No new directory is taken after ten findings. The directory being read is still
        // finished, so the list may hold more than ten.
        while (pending.Count > 0 && links.Count < 10)
        {
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos("*", options))
            {
                var link = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
                if (entry is DirectoryInfo dir)
                {
                    // A linked directory is listed and not pushed, so the walk never follows it.
                    if (link)
                        links.Add(entry.FullName + ": yönlendirme noktası (junction/sembolik bağ)");
                    else
                        pending.Push(dir);
                }
                else if (link && IsLink(entry))
                    links.Add(entry.FullName + ": sembolik bağ");
            }
        }

        return links;
    }

    private static bool IsLink(FileSystemInfo e)
    {
        try
        {
            return e.LinkTarget is not null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // Could not ask: treat as a link rather than follow it.
            return true;
        }
    }

    /// <summary>
    /// Same order as Repair: the root check, links, a volume without permissions, then every checked
    /// directory's owner and grants. Outside an elevated run the guard does not act.
    /// </summary>
    public InstallFolderReport Inspect(string installRoot)
    {
        if (_onlyWhenElevated && !IsElevated())
            return InstallFolderReport.Safe;
        if (InstallRootCheck.Check(installRoot) is { } invalid)
            return new InstallFolderReport(InstallFolderState.Unsafe, [invalid.Problem], invalid.Code);
        var links = FindLinks(installRoot);
        if (links.Count > 0)
            return new InstallFolderReport(InstallFolderState.Unsafe, links);
        if (_persistentAcls(installRoot) == false)
            return new InstallFolderReport(InstallFolderState.NoPermissions,
                [installRoot + ": sürücü izinleri desteklemiyor (FAT/exFAT)"]);

        var findings = new List<string>();
        foreach (var directory in CheckedDirectories(installRoot))
        {
            if (!Directory.Exists(directory))
                continue;
            try
            {
                var acl = new DirectoryInfo(directory).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
                var sd = new RawSecurityDescriptor(acl.GetSecurityDescriptorBinaryForm(), 0);
                if (WritableReason(sd, _trusted) is { } reason)
                    findings.Add(directory + ": " + reason);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException)
            {
                return new InstallFolderReport(InstallFolderState.Unsafe, [directory + ": izinler okunamadı (" + e.Message + ")"]);
            }
        }
        return findings.Count > 0
            ? new InstallFolderReport(InstallFolderState.Writable, findings)
            : InstallFolderReport.Safe;
    }

    public void Repair(string installRoot, Action<string> log)
    {
        // This check runs before the volume and link checks, so an invalid root is never touched.
        var invalid = InstallRootCheck.Problem(installRoot);
        if (invalid != null)
            throw new InvalidOperationException("kurulum kökü doğrulanamadı, izinlere dokunulmadı: " + invalid);

        // FAT/exFAT volumes keep no access rights, so a repair there could
        // never succeed.
        if (_persistentAcls(installRoot) == false)
            throw new InvalidOperationException(
                "kurulum sürücüsü izinleri desteklemiyor (FAT/exFAT); onarım denenmedi.");

        // This runs before any owner or ACL change. A link found here stops the whole repair.
        var links = FindLinks(installRoot);
        if (links != null && links.Count > 0)
            throw new InvalidOperationException(
                "yönlendirme noktası var, izinlere dokunulmadı: " + string.Join("; ", links));

        // Protected ACL for the root: full control for SYSTEM, administrators
        // and any extra trusted side, read and execute for users.
        var tree = new DirectorySecurity();
        // The ACL is protected and preserveInheritance is false. Rules inherited from the parent
        // folder are dropped, so a writable grant there no longer reaches the root.
        tree.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var grant = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        // SYSTEM and administrators come first and are not repeated. TrustedInstaller stays
        // trusted as an owner but gets no grant here.
        foreach (var sid in new[] { LocalSystem, Administrators }.Concat(
                     _trusted.Where(s => s != LocalSystem && s != Administrators && s != TrustedInstaller)))
            tree.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl, grant, PropagationFlags.None, AccessControlType.Allow));
        // Users are not trusted, so this grant must stay clear of WriteMask. These rights add up
        // to 0x001200A9, and 0x001200A9 & 0x520D0156 is 0, so the repaired root passes
        // WritableReason.
        tree.AddAccessRule(new FileSystemAccessRule(
            Users,
            FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));

        var rootInfo = new DirectoryInfo(installRoot);
        // resetAcl is false because the next step replaces the root's DACL whole. That step needs
        // the owner to be trusted already.
        SecureEntry(rootInfo.FullName, isDirectory: true, resetAcl: false, log);
        // The owner is corrected first; the root's ACL is then replaced whole.
        rootInfo.SetAccessControl(tree);

        // A protected root ACL does not reach entries that carry protected or
        // explicit rules of their own, so everything under Tools is reset to
        // inherit from the root.
        var secured = 0;
        var tools = new DirectoryInfo(Path.Combine(installRoot, "Tools"));
        if (tools.Exists)
        {
            // Tools itself is reset too, since the recursive walk lists only what lies under it.
            if (SecureEntry(tools.FullName, isDirectory: true, resetAcl: true, log))
                secured++;
            // Nested junctions are not followed: their own ACL is what guards
            // them, and FindLinks already stops the run on any link here.
            var recursive = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
            };
            foreach (var entry in tools.EnumerateFileSystemInfos("*", recursive))
            {
                // SecureEntry checks the opened handle again, so an entry swapped for a link after
                // this test is still left alone.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                // The count covers only entries whose explicit rules were removed. An owner change
                // alone does not count.
                if (SecureEntry(entry.FullName, entry is DirectoryInfo, resetAcl: true, log))
                    secured++;
            }
        }

        log.Invoke(
            $"Güvenlik: kurulum klasörü izinleri onarıldı ({installRoot}: SYSTEM ve Administrators tam, Users okuma-çalıştırma, devralma kapalı; {secured} öğenin açık izni kaldırıldı).");
    }

    /// <summary>
    /// Owner outside the trusted set is corrected (only the owner can change
    /// a DACL); when asked, the DACL is reset while it is protected or holds
    /// explicit rules. Returns true only when the explicit rules were removed.
    /// </summary>
    private bool SecureEntry(string path, bool isDirectory, bool resetAcl, Action<string> log)
    {
        FileSystemSecurity acl;
        try
        {
            // Only the owner and access sections are read. The SACL is neither read nor set.
            acl = isDirectory
                ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                : new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            log.Invoke("Güvenlik: izinler okunamadı (" + path + "): " + e.Message);
            return false;
        }
        var ownerSid = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // A missing owner is treated as untrusted and replaced.
        var changeOwner = ownerSid == null || !_trusted.Contains(ownerSid);
        // Only explicit rules count. An unprotected entry with only inherited rules keeps its
        // DACL.
        var changeDacl = resetAcl &&
            (acl.AreAccessRulesProtected || acl.GetAccessRules(true, false, typeof(SecurityIdentifier)).Count > 0);

        if (!changeOwner && !changeDacl)
            return false;

        // The same handle is used for the check and the change, so a path swapped for a link
        // between the two is not followed.
        using var handle = NativeFile.OpenNoFollow(path, isDirectory);
        if (handle is null)
        {
            log.Invoke("Güvenlik: öğe açılamadı (" + path + "); izinleri değiştirilmedi.");
            return false;
        }
        // The entry may have been swapped after the pre-check; setting the
        // owner of a junction would hand its target to a new owner who can
        // then rewrite the ACL, so a link is left alone even here.
        if (NativeFile.IsReparsePoint(handle))
        {
            log.Invoke("Güvenlik: " + path + " yönlendirme noktası; dokunulmadı.");
            return false;
        }

        if (changeOwner)
        {
            // The new owner is always Administrators, whatever the extra trusted sides are.
            var sid = new byte[Administrators.BinaryLength];
            Administrators.GetBinaryForm(sid, 0);
            var code = NativeFile.SetSecurityInfo(handle, NativeFile.SeFileObject,
                NativeFile.OwnerSecurityInformation, sid,
                group: null, dacl: null, sacl: null);
            // A failed owner change is logged, but the DACL reset below is still attempted.
            if (code != 0)
                log.Invoke($"Güvenlik: sahiplik değiştirilemedi ({path}): Windows hata {code}");
        }

        if (!changeDacl)
            return false;

        // An empty, unprotected DACL: the entry keeps only what it inherits.
        var emptyAcl = new RawAcl(
            GenericAcl.AclRevision, 0);
        var emptyBytes = new byte[emptyAcl.BinaryLength];
        emptyAcl.GetBinaryForm(emptyBytes, 0);
        var result = NativeFile.SetSecurityInfo(handle, NativeFile.SeFileObject,
            NativeFile.DaclSecurityInformation | NativeFile.UnprotectedDaclSecurityInformation,
            owner: null, group: null, dacl: emptyBytes, sacl: null);
        // Returning false keeps this entry out of the secured count.
        if (result != 0)
        {
            log.Invoke($"Güvenlik: açık izinler kaldırılamadı ({path}): Windows hata {result}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when the volume behind the path keeps access rights between
    /// sessions (FILE_PERSISTENT_ACLS from GetVolumeInformation, on the
    /// volume's own path so links to other volumes are not answered for this
    /// one); false for FAT/exFAT carriers; null when the answer is unknown.
    /// Unknown does not stop a repair: a failed query is no reason to waive
    /// the rule.
    /// </summary>
    public static bool? VolumeHasPersistentAcls(string path)
    {
        try
        {
            var volume = new System.Text.StringBuilder(261);
            // The path is made full first, so a relative path resolves against the current
            // directory before the volume is asked.
            var root = System.IO.Path.GetFullPath(path);
            // This returns null, not false, when Windows cannot answer. Repair stops only on
            // false.
            if (!NativeFile.GetVolumePathNameW(root, volume, (uint)volume.Capacity))
                return null;
            if (!NativeFile.GetVolumeInformationW(volume.ToString(), null, 0, out _, out _,
                    out var flags, null, 0))
                return null;
            // FAT and exFAT volumes do not set this flag.
            return (flags & NativeFile.FilePersistentAcls) != 0;
        }
        catch (Exception e) when (e is ArgumentException or IOException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static string Name(SecurityIdentifier sid)
    {
        try
        {
            // Translate can fail for an unmapped or unreachable account. The SID string is the
            // fallback.
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException)
        {
            return sid.Value;
        }
    }

    /// <summary>
    /// Native surface: .NET open rights do not include WRITE_OWNER or
    /// FILE_FLAG_OPEN_REPARSE_POINT, and SetSecurityInfo on a path would
    /// follow a link. The handle that was checked is the handle that is set.
    /// </summary>
    private static class NativeFile
    {
        public const int SeFileObject = 1;
        public const uint OwnerSecurityInformation = 0x1;
        public const uint DaclSecurityInformation = 0x4;
        /// <summary>
        /// This flag clears the protected state, so inheritance from the parent is on again.
        /// </summary>
        public const uint UnprotectedDaclSecurityInformation = 0x20000000;

        /// <summary>GetVolumeInformation: this volume keeps access rights between sessions (WinNT.h).</summary>
        public const uint FilePersistentAcls = 0x00000008;

        private const uint ReadControl = 0x00020000;
        private const uint WriteDac = 0x00040000;
        private const uint WriteOwner = 0x00080000;
        private const uint FileReadAttributes = 0x00000080;
        private const uint ShareAll = 0x7;
        private const uint OpenExisting = 3;
        private const uint FlagBackupSemantics = 0x02000000;
        private const uint FlagOpenReparsePoint = 0x00200000;

        /// <summary>
        /// Field order and sizes must match BY_HANDLE_FILE_INFORMATION, which
        /// GetFileInformationByHandle fills in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr security, uint disposition,
            uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
        private static extern bool GetFileInformationByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle h, out ByHandleFileInformation info);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "SetSecurityInfo")]
        public static extern uint SetSecurityInfo(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle, int objectType, uint securityInfo,
            byte[]? owner, byte[]? group, byte[]? dacl, byte[]? sacl);

        /// <summary>Volume of the path as reported to the caller (volume mount points included).</summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumePathNameW")]
        public static extern bool GetVolumePathNameW(
            string fileName, System.Text.StringBuilder volumePathName, uint bufferLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumeInformationW")]
        public static extern bool GetVolumeInformationW(
            string? rootPathName, System.Text.StringBuilder? volumeName, uint volumeNameSize,
            out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags,
            System.Text.StringBuilder? fileSystemName, uint fileSystemNameSize);

        public static Microsoft.Win32.SafeHandles.SafeFileHandle? OpenNoFollow(string path, bool isDirectory)
        {
            // The open-reparse-point flag opens a link itself rather than its target. Backup
            // semantics is required to get a directory handle.
            var flags = FlagOpenReparsePoint | (isDirectory ? FlagBackupSemantics : 0u);
            // WRITE_OWNER and WRITE_DAC allow the two changes. READ_CONTROL and
            // FILE_READ_ATTRIBUTES allow the checks. Full sharing keeps the open from failing on
            // entries that others hold open.
            var handle = CreateFileW(path, ReadControl | WriteDac | WriteOwner | FileReadAttributes,
                ShareAll, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
            if (!handle.IsInvalid)
                return handle;
            // An invalid handle is still disposed before null is returned.
            handle.Dispose();
            return null;
        }

        // When the attributes cannot be read, the entry counts as a link.
        public static bool IsReparsePoint(Microsoft.Win32.SafeHandles.SafeFileHandle h)
            => !GetFileInformationByHandle(h, out var info) || (info.FileAttributes & 0x400) != 0;
    }
}

/// <summary>No permission protection (tests).</summary>
public sealed class NoInstallFolderGuard : IInstallFolderGuard
{
    public InstallFolderReport Inspect(string installRoot) => InstallFolderReport.Safe;

    public void Repair(string installRoot, Action<string>? log) { }
}
