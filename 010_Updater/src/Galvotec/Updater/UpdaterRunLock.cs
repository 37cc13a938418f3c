using System.Runtime.InteropServices;
using System.Security.Principal;
using Galvotec.Update;

namespace Galvotec.Updater;

/// <summary>
/// Aynı anda tek güncelleyici çalıştığını sağlar. Önce sistem dosyası kilidi alınır, ardından oturumlar arası
/// (Global\) adlandırılmış bir semafor. Semaforu güvenilir bir hesap (SYSTEM veya Yöneticiler) tutuyorsa
/// çalışma bırakılır; güvenilmeyen bir hesap tutuyorsa yalnızca dosya kilidiyle sürülür.
/// </summary>
public sealed class UpdaterRunLock : IDisposable
{
    /// <summary>Genel adlı semafor (Global\).</summary>
    public const string DefaultName = @"Global\Kod16Updater.Run";

    private const int SeObjectKernelObject = 6;
    private const uint OwnerSecurityInformation = 1u;

    private SystemFileLock? _file;
    private Semaphore? _semaphore;

    // Semafor tutucusunun sahibini okumak için Win32 API'leri.
    [DllImport("advapi32.dll", EntryPoint = "GetSecurityInfo")]
    private static extern uint GetSecurityInfo(SafeHandle handle, int objectType, uint securityInfo, out nint owner,
        out nint group, out nint dacl, out nint sacl, out nint securityDescriptor);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint mem);

    public static string LockFile(UpdatePaths paths) => Path.Combine(paths.SystemStateDirectory, "updater-run.lock");

    private UpdaterRunLock(SystemFileLock file, Semaphore semaphore) { _file = file; _semaphore = semaphore; }

    /// <summary>
    /// Kilidi alır; başka bir güncelleyici çalışıyorsa <c>null</c> döner (çağıran çıkar). Bekleme en fazla
    /// <paramref name="wait"/>.
    ///
    /// Semafor beklenen sürede alınamazsa tutucusunun sahibi okunur. Sahip güvenilirse (<paramref name="trustedHolder"/>,
    /// yoksa SYSTEM veya Yöneticiler) kilit verilmez; değilse semafor bırakılır ve dosya kilidiyle sürülür.
    /// </summary>
    public static UpdaterRunLock TryAcquire(string lockFile, TimeSpan wait, Action<string>? log = null,
        string name = DefaultName, Func<SecurityIdentifier, bool>? trustedHolder = null)
    {
        // The file lock comes first; if it times out, the semaphore is never opened.
        var fileLock = SystemFileLock.TryAcquire(lockFile, wait);
        if (fileLock is null) return null!;

        // Semafor açılamaz ya da güvenilmeyen bir hesapça tutulursa yalnızca dosya kilidi kullanılır.
        Semaphore? semaphore = null;
        try
        {
            // With count 1 and maximum 1, at most one holder exists; an existing semaphore of this
            // name is opened instead.
            semaphore = new Semaphore(1, 1, name);
            if (!semaphore.WaitOne(wait))
            {
                var owner = OwnerOf(semaphore);
                // A null owner (non-Windows or unreadable) is untrusted by the default check, so
                // the run carries on with the file lock only.
                if ((trustedHolder ?? IsTrustedOwner)(owner!))
                {
                    // Both locks are released before giving up, so a later attempt can take the
                    // file lock again.
                    semaphore.Dispose();
                    fileLock.Dispose();
                    return null!;
                }
                log?.Invoke($"Güvenlik: '{name}' kilidi güvenilmeyen bir hesapça tutuluyor (sahibi {owner?.Value ?? "?"}); dosya kilidiyle sürülüyor.");
                // The wait failed, so this run holds no slot and disposes without Release.
                semaphore.Dispose();
                semaphore = null;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException
            or IOException or AbandonedMutexException or PlatformNotSupportedException)
        {
            log?.Invoke($"Güvenlik: '{name}' kilidi açılamadı ({ex.Message}); dosya kilidiyle sürülüyor.");
            semaphore?.Dispose();
            semaphore = null;
        }
        return new UpdaterRunLock(fileLock, semaphore!);
    }

    private static bool IsTrustedOwner(SecurityIdentifier? owner) =>
        owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));

    /// <summary>
    /// Tutucunun sahip SID'ini döner; Windows dışında ya da okunamazsa null döner.
    /// </summary>
    internal static SecurityIdentifier? OwnerOf(WaitHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var rc = GetSecurityInfo(handle.SafeWaitHandle, SeObjectKernelObject, OwnerSecurityInformation,
                out var ownerPtr, out _, out _, out _, out var sd);
            try
            {
                // ownerPtr points into the descriptor sd, so the SecurityIdentifier must be built
                // before the finally block frees sd.
                return rc == 0 && ownerPtr != nint.Zero ? new SecurityIdentifier(ownerPtr) : null;
            }
            finally
            {
                if (sd != nint.Zero) LocalFree(sd);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Exchange with null lets Dispose run twice without releasing twice.
        var semaphore = Interlocked.Exchange(ref _semaphore, null);
        if (semaphore is not null)
        {
            // Release throws SemaphoreFullException when the count is already at its maximum; it
            // is ignored so the file lock still gets released.
            try { semaphore.Release(); } catch (SemaphoreFullException) { }
            semaphore.Dispose();
        }
        // The file lock is released last, the reverse of acquisition order.
        Interlocked.Exchange(ref _file, null)?.Dispose();
    }
}
