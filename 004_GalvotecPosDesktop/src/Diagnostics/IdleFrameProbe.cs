/*
 * Counts what keeps the UI repainting while it sits idle. The constructor uses reflection to reach
 * WPF's internal MediaContext for this dispatcher and subscribes to its RenderMessageHandlingIdle
 * event, which is counted as frames. It also hooks the dispatcher's OperationPosted event to tally
 * posted work, and adds a ComponentDispatcher thread filter that counts WM_PAINT per window.
 * MeasureAsync samples these counters and the process's CPU and memory at each step, and drains
 * the tallies through TakeActivity. RunStartupAsync wraps one probe in a using block around that
 * measurement, and Dispose removes all three hooks.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Boş arayüzde ekranı neyin yeniden çizdirdiğini ölçer: render çerçeveleri, WM_PAINT iletileri,
/// dispatcher'a gönderilen işlemler, çalışan animasyon saatleri, CPU ve bellek kullanımı.
/// </summary>
public sealed class IdleFrameProbe : IDisposable
{
    /// <summary>
    /// OnMessage compares each thread message against this value; every other message is ignored.
    /// </summary>
    private const int WmPaint = 15;

    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Holds the result of MediaContext.From invoked via reflection. It stays null if the type or
    /// the method is not found, and then no frame handler is attached.
    /// </summary>
    private readonly object renderer;
    private readonly EventInfo renderIdleEvent;
    /// <summary>
    /// Kept in a field so the same delegate instance is passed to both the reflected add accessor
    /// and the reflected remove accessor.
    /// </summary>
    private readonly EventHandler handler;

    /// <summary>
    /// Only touched through Interlocked.Increment and Interlocked.Read, because the handlers and
    /// the readers may run at different times.
    /// </summary>
    private long frames, paints;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, System.Text.StringBuilder name, int max);

    /// <summary>
    /// Maps a "Priority:Type.Method" key to the number of posts since the last TakeActivity. It is
    /// guarded by lock(work).
    /// </summary>
    private readonly Dictionary<string, int> work = new();
    /// <summary>
    /// Counts WM_PAINT messages per window handle, guarded by lock(invalidations).
    /// </summary>
    private readonly Dictionary<nint, int> invalidations = new();

    public IdleFrameProbe(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        handler = OnFrame;
        var renderType = typeof(Visual).Assembly.GetType("System.Windows.Media.MediaContext");
        // The lookup includes NonPublic because the method is looked up as a static member of an
        // assembly-internal type.
        renderer = renderType?.GetMethod("From", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(null, [dispatcher])!;
        renderIdleEvent = renderType?.GetEvent("RenderMessageHandlingIdle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
        if (renderer is not null)
            renderIdleEvent?.GetAddMethod(true)?.Invoke(renderer, [handler]);
        // Operations are counted from construction onward. Every later post runs OnPosted until
        // Dispose unsubscribes it.
        dispatcher.Hooks.OperationPosted += OnPosted;
        // ThreadFilterMessage is per-thread, so the filter has to be added on the dispatcher's own
        // thread.
        dispatcher.Invoke(AttachFilter);
    }

    /// <summary>
    /// Dispose relies on this value to decide whether a reflected remove call is needed.
    /// </summary>
    public bool Attached => renderer is not null && renderIdleEvent is not null;
    public long Frames => Interlocked.Read(ref frames);
    public long Paints => Interlocked.Read(ref paints);

    private void OnPosted(object? sender, DispatcherHookEventArgs e)
    {
        // Reads the operation's private _dlgt field to find which method was queued. If that field
        // is absent, the key degrades to "Priority:." for every post.
        var op = e.Operation.GetType().GetField("_dlgt", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(e.Operation) as Delegate;
        var key = $"{e.Operation.Priority}:{op?.Method.DeclaringType?.Name}.{op?.Method.Name}";
        lock (work) work[key] = work.GetValueOrDefault(key) + 1;
    }

    private void OnMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
    {
        // handled is never set, so every message continues on its normal path. Only paints are
        // counted.
        if (msg.message != WmPaint) return;
        Interlocked.Increment(ref paints);
        lock (invalidations) invalidations[msg.hwnd] = invalidations.GetValueOrDefault(msg.hwnd) + 1;
    }

    /// <summary>Durmamış animasyon saatleri.</summary>
    public IReadOnlyList<string> ActiveClocks()
    {
        List<string> clocks = [];
        try
        {
            // Walks renderer._preRenderHook._list._items. If any link is missing, the null
            // propagates and an empty list is returned.
            var hooks = renderer?.GetType().GetField("_preRenderHook", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(renderer);
            var list = hooks?.GetType().GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(hooks);
            var items = list?.GetType().GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(list);
            if (items is not System.Collections.IEnumerable entries) return clocks;
            foreach (var h in entries)
            {
                // Entries can be weak references to clocks or clocks directly. Collected targets
                // and other entry types are skipped.
                var c = h is WeakReference { Target: Clock cc } ? cc : h as Clock;
                if (c is null || c.CurrentState == System.Windows.Media.Animation.ClockState.Stopped) continue;
                var t = c.Timeline;
                // The desired frame rate prints as "-" when the timeline does not set one.
                clocks.Add($"{t.GetType().Name}: {t.Duration}, {t.RepeatBehavior}, {Timeline.GetDesiredFrameRate(t)?.ToString() ?? "-"} fps");
            }
        }
        catch (Exception ex) when (ex is TargetException or InvalidOperationException or MemberAccessException)
        {
            // Reflection failures become a list entry instead of an exception, so the logging loop
            // keeps running.
            clocks.Add("error: " + ex.Message);
        }
        return clocks;
    }

    public string TakeActivity()
    {
        string ops;
        lock (work)
        {
            // Keeps the four busiest keys. Clearing afterwards makes each call report only what
            // was posted since the previous call.
            ops = string.Join(", ", work.OrderByDescending(kv => kv.Value)
                .Take(4).Select(kv => $"{kv.Key}={kv.Value}"));
            work.Clear();
        }
        string inval;
        lock (invalidations)
        {
            // Keeps the three windows that received the most paints, then clears the counts the
            // same way as the operation tallies.
            inval = string.Join(", ", invalidations.OrderByDescending(kv => kv.Value)
                .Take(3).Select(kv => $"{WindowClass(kv.Key)}={kv.Value}"));
            invalidations.Clear();
        }
        return $"ops[{ops}] wm_paint[{inval}]";
    }

    private static string WindowClass(nint hwnd)
    {
        // WPF windows are named by their root visual's type. Other windows fall back to the Win32
        // class name, or to "?" when GetClassName returns 0.
        if (HwndSource.FromHwnd(hwnd)?.RootVisual?.GetType().Name is { } wpf) return wpf;
        var sb = new System.Text.StringBuilder(128);
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "?";
    }

    /// <summary>
    /// Verilen süre boyunca her adımda çerçeve, boyama, dispatcher işlemleri, saatler ve bellek ölçümünü
    /// loglar; sonunda toplam sonucu döndürür.
    /// </summary>
    public async Task<IdleFrameReport> MeasureAsync(string label, TimeSpan duration, TimeSpan step, Microsoft.Extensions.Logging.ILogger log, Infrastructure.PaintStormGuard? guard = null)
    {
        var proc = System.Diagnostics.Process.GetCurrentProcess();
        proc.Refresh();
        // Baselines taken here; the per-step minimum and maximum values are updated from them.
        var cpu0 = proc.TotalProcessorTime;
        var priv0 = proc.PrivateMemorySize64;
        var privMax = priv0;
        long wsMin = proc.WorkingSet64, wsMax = proc.WorkingSet64;

        var f0 = Frames;
        var p0 = Paints;
        // Discards tallies gathered before the measurement starts, so the first logged step covers
        // only its own interval.
        TakeActivity();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lastT = TimeSpan.Zero;
        var (lastF, lastP) = (f0, p0);
        // The delay runs before the elapsed check, so the final step can overshoot. A two-minute
        // duration with ten-second steps gives about twelve log lines.
        while (sw.Elapsed < duration)
        {
            await Task.Delay(step);
            proc.Refresh();
            privMax = Math.Max(privMax, proc.PrivateMemorySize64);
            wsMin = Math.Min(wsMin, proc.WorkingSet64);
            wsMax = Math.Max(wsMax, proc.WorkingSet64);
            var f = Frames;
            var p = Paints;
            var now = sw.Elapsed;
            // Uses the measured interval rather than step. For example, 120 frames over a measured
            // 10.0 s logs frames=12.0.
            var dt = (now - lastT).TotalSeconds;
            var clocks = ActiveClocks();
            log.LogInformation(
                "PROBE {Label}: t={T,5:F1} frames={Fps,5:F1} paints={Pps,5:F1} suppressed={Supp} " +
                "private={Mb} MB ws={Ws} MB clocks={Clocks} [{List}] {Iter}",
                label, now.TotalSeconds, (f - lastF) / dt, (p - lastP) / dt, guard?.SuppressedWindows ?? 0,
                proc.PrivateMemorySize64 >> 20, proc.WorkingSet64 >> 20, clocks.Count, string.Join(", ", clocks.Take(6)), TakeActivity());
            (lastF, lastP, lastT) = (f, p, now);
        }

        proc.Refresh();
        var seconds = sw.Elapsed.TotalSeconds;
        // CpuCores is CPU time divided by wall time. For example, 3 s of CPU over 120 s gives
        // 0.025.
        var report = new IdleFrameReport(label, seconds, Frames - f0, Paints - p0,
            (proc.TotalProcessorTime - cpu0).TotalSeconds / seconds,
            priv0 >> 20, proc.PrivateMemorySize64 >> 20, privMax >> 20, wsMin >> 20, wsMax >> 20);
        log.LogInformation(
            "PROBE-DONE {Label}: sn={Seconds,6:F1} çerçeveler={Frames} ({Fps,5:F2}/sn) yük=olgu={Paints} ({Pps,5:F2}/sn) ladeleyen={Cores,5:F2} gizli={S}->{E} MB (sekced ye sanal={V}) working_set={WsMin}-{WsMax} MB",
            report.Label, report.Seconds, report.Frames, report.FramesPerSecond, report.Paints, report.PaintsPerSecond,
            report.CpuCores, report.PrivateStartMb, report.PrivateEndMb, report.PrivateMaxMb, report.WorkingSetMinMb, report.WorkingSetMaxMb);
        return report;
    }

    /// <summary>
    /// Açılışta ölçümü çalıştırır: demo modunda tam ekran pencere kipinde önce yönetici ile oturum açar,
    /// 20 saniye bekler, sonra iki dakika boyunca 10 saniyelik adımlarla ölçer.
    /// </summary>
    public static async Task RunStartupAsync(IServiceProvider services, Dispatcher dispatcher, string mode, bool demo,
        Microsoft.Extensions.Logging.ILogger log, Infrastructure.PaintStormGuard guard)
    {
        // The using block guarantees the hooks are removed whether the measurement finishes or
        // throws.
        using var probe = new IdleFrameProbe(dispatcher);
        try
        {
            log.LogInformation("PROBE-START: kip={Mode} render={Render} çerçeve_sayacı={Attached}",
                mode, RenderOptions.ProcessRenderMode, probe.Attached);
            // The login runs only when demo is true and mode equals this exact literal.
            if (demo && mode == "tam_ekran_pencere")
            {
                var api = services.GetRequiredService<Services.Api.IPosApi>();
                var device = services.GetRequiredService<Infrastructure.IDeviceCredentialStore>().Current;
                // First throws InvalidOperationException when no user has RoleName "ADMIN". The
                // catch below logs that case.
                var users = await api.GetLoginUsersAsync(device);
                var login = await api.PinLoginAsync(new Contracts.Auth.PinLoginRequest
                {
                    DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, Pin = "1",
                    UserId = users.First(u => u.RoleName == "ADMIN").Id,
                });
                await services.GetRequiredService<Services.ISessionFlow>().CompleteLoginAsync(login);
            }
            // Waits 20 s before measuring so that startup work is not counted.
            await Task.Delay(TimeSpan.FromSeconds(20));
            await probe.MeasureAsync(mode, TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(10), log, guard);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.LogWarning(ex, "Boş arayüz ölçümü yarıda kesildi; sağlıklı yayın etkilenmez");
        }
    }

    public void Dispose()
    {
        if (Attached) renderIdleEvent!.GetRemoveMethod(true)?.Invoke(renderer, [handler]);
        dispatcher.Hooks.OperationPosted -= OnPosted;
        // DetachFilter must run on the dispatcher thread, because that is where AttachFilter
        // registered the filter.
        if (dispatcher.CheckAccess()) DetachFilter(); else dispatcher.Invoke(DetachFilter);
    }

    private void OnFrame(object? sender, EventArgs e) => Interlocked.Increment(ref frames);
    private void AttachFilter() => ComponentDispatcher.ThreadFilterMessage += OnMessage;
    private void DetachFilter() => ComponentDispatcher.ThreadFilterMessage -= OnMessage;
}

/// <summary>Bir boş arayüz ölçümünün sonucu.</summary>
public sealed record IdleFrameReport(
    string Label,
    double Seconds,
    long Frames,
    long Paints,
    double CpuCores,
    long PrivateStartMb,
    long PrivateEndMb,
    long PrivateMaxMb,
    long WorkingSetMinMb,
    long WorkingSetMaxMb)
{
    /// <summary>
    /// A zero duration yields 0 instead of a division by zero.
    /// </summary>
    public double FramesPerSecond => Seconds > 0 ? Frames / Seconds : 0;
    public double PaintsPerSecond => Seconds > 0 ? Paints / Seconds : 0;
}
