/*
 * Replaces an installed folder with a staged one by directory renames, keeping the replaced folder
 * as a previous copy so it can be put back. SwapIn clears the old previous folder, renames current
 * to previous, then renames staged to current, and renames previous back if that last step throws.
 * Revert moves the current folder aside under a .failed suffix and renames previous back into
 * place. Both rely on MoveWithRetry and DeleteWithRetry, which retry IO and access errors every
 * 500 ms until the shared timeout (60 seconds by default) and then throw UpdateLockedException.
 */
namespace Galvotec.Update;

/// <summary>
/// Yeni sürümü klasörlerde değiştirme: güncel → OncekiSurum, hazırlanan → güncel.
/// Kilitli dosya (servis geri geldi, bir yazılım açtı) reddetmek yerine bekleyerek
/// yeniden dener; vakit dolunca <see cref="UpdateLockedException"/> — bu noktada kurma
/// iptal edilip eski sürüm geri açılır.
/// </summary>
public sealed class DirectorySwapper(IUpdateLog log, TimeSpan? lockTimeout = null)
{
    private readonly IUpdateLog _log = log;
    /// <summary>
    /// Each retry call computes its own deadline from this span, so a SwapIn that deletes once and
    /// renames twice can wait roughly three times this long in total.
    /// </summary>
    private readonly TimeSpan _timeout = lockTimeout ?? TimeSpan.FromSeconds(60);

    public void SwapIn(string current, string staged, string previous)
    {
        // Checked before anything else, so a missing staged folder leaves both current and
        // previous untouched.
        if (!Directory.Exists(staged))
        {
            throw new DirectoryNotFoundException("Hazırlanan klasör yok: " + staged);
        }

        // Eski "OncekiSurum" önce silinir.
        if (Directory.Exists(previous))
        {
            DeleteWithRetry(previous);
        }

        // Remembered so the rollback only renames previous back when a current folder existed; on
        // a first install there is nothing to restore.
        var hadCurrent = Directory.Exists(current);
        if (hadCurrent)
        {
            MoveWithRetry(current, previous);
        }
        try
        {
            MoveWithRetry(staged, current);
        }
        catch
        {
            // Ayağa kaldırma başarısız → eski sürümü geri kur (sistem yarım kalmaz).
            if (hadCurrent && !Directory.Exists(current) && Directory.Exists(previous))
            {
                // Runs only when current is gone and previous still holds the old copy, meaning
                // the staged rename failed after current was moved away; the original exception is
                // rethrown afterwards.
                MoveWithRetry(previous, current);
            }
            throw;
        }
    }

    /// <summary>Önceki sürümü geri kur (acil dönüş).</summary>
    public void Revert(string current, string previous)
    {
        if (!Directory.Exists(previous))
        {
            throw new DirectoryNotFoundException("Önceki sürüm klasörü yok: " + previous);
        }

        // Başarısız sürüm önce "<current>.failed" klasörüne taşınır, sonra eski sürüm geri gelir.
        var dumped = current + ".failed";
        if (Directory.Exists(dumped))
        {
            DeleteWithRetry(dumped);
        }
        if (Directory.Exists(current))
        {
            MoveWithRetry(current, dumped);
        }
        MoveWithRetry(previous, current);
        try
        {
            DeleteWithRetry(dumped);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateLockedException)
        {
            // geri dönüş başarılı — silinemeyen kalıntı yalnız uyarılır
            _log.Warn("Başarısız sürüm klasörü silinemedi (sonra temizlenir): " + dumped + " — " + e.Message);
        }
    }

    public void MoveWithRetry(string from, string to)
    {
        var deadline = DateTime.UtcNow + _timeout;
        var diagnosed = false;
        while (true)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (!diagnosed)
                {
                    diagnosed = true; // tanı bir kez: kimin tuttuğu
                    // Runs once per call and scans only the .exe and .dll files under the source
                    // folder; the result goes into the warning text only, and retrying continues
                    // either way.
                    var lockers = !Directory.Exists(from)
                        ? []
                        : FileLockInspector.FindLockers(
                            Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories)
                                .Where(f => f.EndsWith(".exe") || f.EndsWith(".dll")));
                    _log.Warn($"Klasör taşınamadı ({from} → {to}): {ex.Message}" +
                              (lockers.Count > 0 ? " · kilitleyen: " + string.Join(", ", lockers) : ""));
                }
                // The deadline is checked only after a failure, so the move is attempted at least
                // once even with a zero timeout.
                if (DateTime.UtcNow > deadline)
                {
                    throw new UpdateLockedException($"Dosyalar kilitli, değişim yapılamadı: {from} ({ex.Message}).");
                }
                Thread.Sleep(500);
            }
        }
    }

    public void DeleteWithRetry(string dir)
    {
        var deadline = DateTime.UtcNow + _timeout;
        while (true)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    // salt-okunur bayraklı dosyalar Directory.Delete'i düşürüyordu
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // Resetting attributes to Normal first lets the recursive delete remove
                        // read-only files.
                        File.SetAttributes(f, FileAttributes.Normal);
                    }
                    Directory.Delete(dir, recursive: true);
                }
                // A folder that does not exist counts as already deleted.
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new UpdateLockedException($"Klasör silinemedi: {dir} ({ex.Message}).");
                }
                Thread.Sleep(500);
            }
        }
    }
}
