using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Açılış ölçümleri: Main'den ve süreç başlangıcından geçen süre ile bellek kullanımı.
/// </summary>
public static class StartupMetrics
{
    /// <summary>
    /// The clock starts on the first access to this class, so it counts from Main only if the class
    /// is touched early in Main.
    /// </summary>
    private static readonly Stopwatch FromMain = Stopwatch.StartNew();

    /// <summary>Main'den beri geçen süre (ms).</summary>
    public static long ElapsedSinceMainMs
    {
        get => FromMain.ElapsedMilliseconds;
    }

    /// <summary>Süreç başlangıcından beri geçen süre (ms); okunamazsa Main'den beri geçen süre.</summary>
    public static long ElapsedSinceProcessStartMs
    {
        get
        {
            try
            {
                using var p = Process.GetCurrentProcess();
                // Local time on both sides; a clock change while running skews the result.
                return (long)(DateTime.Now - p.StartTime).TotalMilliseconds;
            }
            catch (InvalidOperationException)
            {
                return ElapsedSinceMainMs;
            }
        }
    }

    /// <summary>Çalışma kümesi (MB).</summary>
    public static double WorkingSetMb()
    {
        using var p = Process.GetCurrentProcess();
        p.Refresh();
        // Bytes to MB with one decimal, for example 157286400 bytes gives 150.0.
        return Math.Round(p.WorkingSet64 / 1024.0 / 1024.0, 1);
    }

    /// <summary>Özel bellek (private bytes, MB).</summary>
    public static double PrivateMb()
    {
        using var p = Process.GetCurrentProcess();
        p.Refresh();
        return Math.Round(p.PrivateMemorySize64 / 1024.0 / 1024.0, 1);
    }

    /// <summary>Tek satır ölçüm raporu oluşturur.</summary>
    public static string Report(string stage)
        => $"{stage}: {ElapsedSinceProcessStartMs} ms (süreç canlı saat), ana ilimden {ElapsedSinceMainMs} ms, " +
           $"çalışma kümesi {WorkingSetMb()} MB, özel {PrivateMb()} MB, yönetilen yığın {Math.Round(GC.GetTotalMemory(false) / 1024.0 / 1024.0, 1)} MB";

    public static void Log(Microsoft.Extensions.Logging.ILogger log, string stage)
        => log.LogInformation("Açılış ölçümü — {Report}", Report(stage));
}
