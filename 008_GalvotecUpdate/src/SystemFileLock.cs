namespace Galvotec.Update;

/// <summary>
/// Güncelleme kilidi: yalnız SYSTEM'e açık klasörde, paylaşımsız (FileShare.None) açılan dosya.
/// İkinci süreç kilidi alamaz, bekler. Zaman aşımında null.
/// </summary>
public sealed class SystemFileLock : IDisposable
{
    private FileStream? _stream;

    /// <summary>
    /// The stream is held for the lock's lifetime; the lock is released only when the stream is
    /// closed.
    /// </summary>
    private SystemFileLock(FileStream stream) => _stream = stream;

    /// <summary>Zaman aşımında null — kilidi başka bir güncelleme tutuyor.</summary>
    public static SystemFileLock? TryAcquire(string lockFile, TimeSpan wait, TimeSpan? retryInterval = null)
    {
        // Kilit yolu göreli gelebilir: tam yola çevirip yalnız-SYSTEM klasör iznini önce uygula.
        SecureDirectory.EnsureSystemOnly(Path.GetDirectoryName(Path.GetFullPath(lockFile)));
        // With a zero wait the open is tried once; a single sharing violation then returns null.
        var deadline = DateTime.UtcNow + wait;
        // varsayılan deneme aralığı 100 ms
        var retry = retryInterval ?? TimeSpan.FromMilliseconds(100);
        while (true)
        {
            try
            {
                // FileShare.None: sahibi açıkken herkes (yarışan güncelleme dâhil) IOException alır
                var stream = new FileStream(lockFile, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None, bufferSize: 1,
                    FileOptions.None);
                // OpenOrCreate means a lock file left by a crash does not block; only an open
                // handle does.
                return new SystemFileLock(stream);
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                // Only sharing or lock violations are retried; other IO errors such as a bad path
                // propagate.
                if (DateTime.UtcNow >= deadline)
                {
                    return null;
                }
                Thread.Sleep(retry);
            }
        }
    }

    /// <summary>HResult == 32 ERROR_SHARING_VIOLATION, 33 ERROR_LOCK_VIOLATION.</summary>
    private static bool IsSharingViolation(IOException ex)
    {
        // The low 16 bits of the HResult hold the Win32 error code, e.g. 0x80070020 & 0xFFFF = 32.
        var code = ex.HResult & 0xFFFF;
        return code == 32 || code == 33;
    }

    /// <summary>İdempotent — Interlocked yarışı önler.</summary>
    public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();
}
