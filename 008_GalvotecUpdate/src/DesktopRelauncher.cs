namespace Galvotec.Update;

/// <summary>
/// Güncellemeden sonra kasa programını tekrar açan görev.
/// <para>
/// Kasa programı zorla kapatılmaz; kapanması beklenir, güncellemenin
/// kurulması bir süre izlenir ve ardından kasa programı açılır.
/// </para>
/// </summary>
public sealed class DesktopRelauncher(UpdatePaths paths, IProcessInspector processes, Func<string, bool> start, IUpdateLog log,
    TimeProvider? time = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    /// <summary>
    /// Injected time and delay let the waits run without real clocks.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    /// <summary>Kasa programı bu süre içinde kapanmazsa başlatıcı da çıkar; sonsuza kadar beklenmez.</summary>
    public TimeSpan ExitTimeout { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Güncellemenin kurulmasını bekleme süresi. Aşılırsa kasa programı o
    /// andaki dosyalarla açılır.
    /// </summary>
    public TimeSpan InstallTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>Kasa programı açılmadan önce beklenen ek süre.</summary>
    public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Kasa programının yürütülebilir dosyası.</summary>
    public string DesktopExe => Path.Combine(paths.ComponentDirectory("desktop"), UpdatePaths.ComponentExe("desktop"));

    /// <summary>Güncelleme hattının son adımı: kasa programının kapanmasını ve güncellemeyi bekler, sonra kasa programını açar.</summary>
    public async Task<RelaunchOutcome> RunAsync(string? fromVersion, CancellationToken ct = default)
    {
        var exe = DesktopExe;

        // If the till program is still open after ExitTimeout, nothing is started, so there is
        // never a second instance.
        if (!await processes.WaitForExitAsync(exe, ExitTimeout, ct))
        {
            log.Warn("Yeniden başlatıcı: kasa programı kapanmadı; yeniden açılmayacak.");
            return RelaunchOutcome.StillRunning;
        }

        // A valid caller version is the baseline; otherwise the version installed now is used, so
        // an update that already finished before this point is not seen as an upgrade.
        var from = fromVersion is { Length: > 0 } v && UpdateVersion.IsValid(v)
            ? UpdateVersion.Normalize(v)
            : Installed();
        var deadline = _time.GetUtcNow() + InstallTimeout;
        var updated = false;

        // Kurulu sürüm yükselene ve yeni dosya klasörü kalkana kadar beklenir;
        // bu arada kasa programı açılırsa ona dokunulmaz.
        while (_time.GetUtcNow() < deadline)
        {
            if (processes.IsRunning(exe))
                return RelaunchOutcome.AlreadyStarted;

            var now = Installed();
            // Both a higher version and the removal of the staged new folder are needed; with an
            // unknown version on either side the loop waits until the deadline.
            if (now is not null && from is not null && UpdateVersion.Compare(now, from) > 0
                && !Directory.Exists(paths.NewDirectory("desktop")))
            {
                updated = true;
                break;
            }

            await _delay(Poll, ct);
        }

        // Settle runs even after a timeout, before the final running check.
        await _delay(Settle, ct);

        if (processes.IsRunning(exe))
            return RelaunchOutcome.AlreadyStarted;

        // A missing exe is reported as a start failure without calling start.
        if (!File.Exists(exe) || !start(exe))
        {
            log.Warn("Yeniden başlatıcı: kasa programı açılamadı (" + exe + ").");
            return RelaunchOutcome.StartFailed;
        }

        log.Info(updated
            ? $"Yeniden başlatıcı: kasa programı {from} → {Installed()} güncellendi ve yeniden açıldı."
            : "Yeniden başlatıcı: güncelleme süre içinde kurulmadı; kasa programı aynı sürümle yeniden açıldı.");
        return updated ? RelaunchOutcome.Relaunched : RelaunchOutcome.RelaunchedUnchanged;
    }

    /// <summary>
    /// Read errors count as unknown version, which keeps the wait loop going.
    /// </summary>
    private string? Installed()
    {
        try { return paths.InstalledVersion("desktop"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
