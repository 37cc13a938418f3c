using System.Diagnostics;

namespace Galvotec.Update;

/// <summary>
/// Güncellenen dosyaları kilitleyebilecek süreç denetimi.
/// <para>
/// Süreç adı tek başına yetmez; bu yüzden ana modül dosyasının tam yolu karşılaştırılır. <c>MainModule</c>
/// okunamazsa süreç yine engel sayılır (yanlış reddetmek, eksik kapatmaktan iyidir).
/// </para>
/// </summary>
public sealed class ProcessInspector : IProcessInspector
{
    public bool IsRunning(string exePath)
    {
        var name = Path.GetFileNameWithoutExtension(exePath);
        var full = Path.GetFullPath(exePath);
        foreach (var p in Process.GetProcessesByName(name))
        {
            using (p)
                try
                {
                    var module = p.MainModule?.FileName;
                    // A null main module is counted as a match, so an unreadable process with the
                    // same name blocks the update.
                    if (module is null || string.Equals(Path.GetFullPath(module), full, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Sürecin modülünü okuyamayız; adı tuttuğundan bu yapıya ait sayılır.
                    return true;
                }
        }
        return false;
    }

    public async Task<bool> WaitForExitAsync(string exePath, TimeSpan timeout, CancellationToken ct)
    {
        var until = DateTime.UtcNow + timeout;
        while (IsRunning(exePath))
        {
            if (DateTime.UtcNow > until) return false;
            // Polls every 500 ms; the deadline is checked only between polls, so a last check can
            // land up to one delay past the timeout.
            await Task.Delay(500, ct);
        }
        // Also true at once when no matching process was running to begin with.
        return true;
    }
}
