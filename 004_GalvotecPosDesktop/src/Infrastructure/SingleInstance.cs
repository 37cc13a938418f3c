using System.Runtime.InteropServices;
using System.Threading;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Aynı Windows oturumunda tek çalışan örnek: adlandırılmış mutex ile sahiplik, adlandırılmış olay ile
/// çalışan örneğin öne getirilmesi.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    public const string DefaultMutexName = @"Local\Pelrito.Kasa.SingleInstance";
    public const string DefaultActivateEventName = @"Local\Pelrito.Kasa.Activate";

    private readonly string _mutexName;
    private readonly string _activateEventName;

    /// <summary>
    /// A mutex must be released by the thread that acquired it, so a dedicated thread holds it and
    /// waits here until Dispose.
    /// </summary>
    private Thread? _mutexHolder;       // sahibin süreci boyunca bekler, mutex KENDİ thread'inde bırakılır
    private bool _isOwner;
    private EventWaitHandle? _activateEvent;
    private Thread? _activationListener;
    private bool _failed;

    private readonly ManualResetEventSlim _releaseRequested = new(false);
    private readonly ManualResetEventSlim _stopRequested = new(false);

    public SingleInstance(string mutexName = DefaultMutexName, string activateEventName = DefaultActivateEventName)
    {
        _mutexName = mutexName;
        _activateEventName = activateEventName;
    }

    /// <summary>True when this process owns the running instance lock.</summary>
    public bool IsOwner => _isOwner;

    /// <summary>
    /// Başlatma seçeneklerine göre kilit için ne kadar beklenecek: null = kilit hiç alınmaz,
    /// güncelleme sonrası yeniden başlatmada <see cref="RestartWait"/>, aksi halde beklemeden.
    /// </summary>
    public static TimeSpan? WaitFor(StartupOptions o)
        => (o.AllowMultiple || o.Demo || o.Smoke || o.Measure || o.CaptureDirectory != null) ? null
           : o.AfterUpdate ? RestartWait : TimeSpan.Zero;

    /// <summary>
    /// Sahipliği almaya çalışır. <paramref name="wait"/> ne kadar beklensin: normal açılışta hemen, yeniden başlatmada eski süreç çıkana kadar.
    /// </summary>
    /// <returns>false = başka bir örnek çalışıyor.</returns>
    public bool TryAcquire(TimeSpan wait)
    {
        // Calling this again after ownership was taken does not start a second holder thread.
        if (_isOwner)
        {
            return true;
        }

        var gotIt = false;
        // The caller blocks on this signal until the holder thread has either won or lost the
        // mutex.
        using var decided = new ManualResetEventSlim(false);

        _mutexHolder = new Thread(() =>
        {
            Mutex? mutex = null;
            try
            {
                mutex = new Mutex(false, _mutexName);
                try
                {
                    gotIt = mutex.WaitOne(wait);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner died without releasing it; the
                    // wait still grants ownership, so it counts as acquired.
                    gotIt = true;
                }

                // Set before the long wait so TryAcquire can return while the holder thread keeps
                // the mutex.
                decided.Set();
                if (gotIt)
                {
                    _releaseRequested.Wait(); // sahiplik süresince tutulur
                }
            }
            catch (Exception)             // named-mutex altyapı hatası → ölümcül değil
            {
                gotIt = false;
                // Failed lets the caller tell an infrastructure error apart from another instance
                // running, since both return false.
                Failed = true;
                decided.Set();
            }
            finally
            {
                if (mutex != null)
                {
                    if (gotIt)
                    {
                        try
                        {
                            // Runs on the thread that acquired the mutex, which ReleaseMutex
                            // requires.
                            mutex.ReleaseMutex();
                        }
                        catch (ApplicationException)
                        {
                        }
                    }

                    mutex.Dispose();
                }
            }
        })
        {
            // Background, so a missed Dispose does not keep the process alive.
            IsBackground = true,
            Name = baa.gaz.Xd(),
        };
        _mutexHolder.Start();

        decided.Wait();
        _isOwner = gotIt;

        if (gotIt)
        {
            try
            {
                // The event is created only by the owner; if creation fails, ownership holds but
                // other launches cannot bring this window forward.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
                    _activateEventName);
            }
            catch (Exception)          // named-event altyapı hatası → yalnız aktivasyon kaybolur
            {
            }
        }

        return gotIt;
    }

    /// <summary>Adlandırılmış mutex altyapısı kullanılamadı.</summary>
    public bool Failed
    {
        get => _failed;
        private set => _failed = value;
    }

    /// <summary>
    /// Çalışan örneğin öne geçmesine izin verir ve aktivasyon olayını tetikler.
    /// </summary>
    public void SignalExisting()
    {
        try
        {
            try
            {
                // -1 lets any process take the foreground, so the running instance can raise its
                // window when the event fires.
                NativeMethods.AllowSetForegroundWindow(-1);
            }
            catch (Exception)
            {
            }

            using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, _activateEventName);
            ev.Set();
        }
        catch (Exception)
        {
        }
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
    }

    /// <summary>Aktivasyon dinleyiciyi başlatır (yalnız sahip süreç).</summary>
    public void StartActivationListener(Action onActivate)
    {
        if (_activationListener != null || _activateEvent == null)
        {
            return;
        }

        var ev = _activateEvent;
        _activationListener = new Thread(() =>
        {
            var handles = new WaitHandle[] { ev, _stopRequested.WaitHandle };
            // Index 0 is the activation event; a stop signal returns index 1 and ends the loop.
            while (WaitHandle.WaitAny(handles) == 0)
            {
                try
                {
                    // Errors in the callback are swallowed so one failed activation does not end
                    // the listener.
                    onActivate();
                }
                catch (Exception)
                {
                }
            }
        })
        {
            IsBackground = true,
            Name = baa.gaz.XE(),
        };
        _activationListener.Start();
    }

    public void Dispose()
    {
        // Both signals are set before joining, so the holder releases the mutex and the listener
        // exits its wait.
        _stopRequested.Set();
        _releaseRequested.Set();
        // The joins have time limits, so shutdown cannot hang on a stuck thread.
        _mutexHolder?.Join(TimeSpan.FromSeconds(2));
        _activationListener?.Join(TimeSpan.FromSeconds(1));

        _activateEvent?.Dispose();
        _isOwner = false;
    }

    public static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(10);
}
