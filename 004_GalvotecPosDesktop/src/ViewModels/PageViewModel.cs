using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Tüm sayfa ViewModel'lerinin tabanı. Yük gösterimi, iptal altyapısı ve
/// çevrimiçi durumu tek bir yerde toplanır; her view model bunu kendisi
/// yeniden icat etmez.
/// </summary>
public abstract partial class PageViewModel : ObservableObject, INavigationAware, IShortcutHandler
{
    /// <summary>
    /// Counts overlapping RunAsync calls, so IsBusy clears only when the last one finishes.
    /// </summary>
    private int _busyCount;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _busyText;

    /// <summary>Bu sayfadaki tam ekran kaplama; varsayılan yoktur.</summary>
    public virtual object? FullScreenOverlay => null;

    protected PageViewModel(PageContext context) => Ctx = context;

    public abstract string Title { get; }

    private System.Threading.CancellationTokenSource _cts = new();

    protected PageContext Ctx { get; }

    /// <summary>Sayfanın kendi iptal token'ı; sayfa ayrılınca iptal edilir.</summary>
    protected CancellationToken PageToken => _cts.Token;

    /// <summary>Çevrimiçi mi? Bağlantı izleyicisinden canlı okunur.</summary>
    public bool IsOnline => Ctx.Connection.IsOnline;

    /// <summary>Sayfa gösterildiğinde çağrılır; varsayılan hiçbir şey yapmaz.</summary>
    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    /// <summary>Sayfadan ayrılmaya izin verilip verilmediği; varsayılan evet.</summary>
    public virtual Task<bool> CanLeaveAsync() => Task.FromResult(true);

    /// <summary>Sayfanın süren istekleri iptal edilir ve yeni bir iptal kaynağı
    /// hazırlanır.</summary>
    public virtual void OnNavigatedFrom()
    {
        // Cancels requests still running for this page. Later calls then get a fresh source, so
        // the page can be shown again.
        _cts.Cancel();
        _cts.Dispose();
        _cts = new System.Threading.CancellationTokenSource();
    }

    public virtual bool HandleShortcut(Key key, ModifierKeys modifiers) => false;

    /// <summary>
    /// <c>concurrency_conflict</c> geldiğinde <see cref="RunAsync"/> tarafından
    /// çağrılır: sayfa sunucudaki taze kaydı yeniden çekebilir. Varsayılan
    /// hiçbir şey yapmaz.
    /// </summary>
    protected virtual Task OnConcurrencyConflictAsync() => Task.CompletedTask;

    // ----- ortak idempotent gönderim yardımcıları -----

    /// <summary>
    /// Son <see cref="SendOnceAsync{T}"/> yanıtı, sunucunun önceki bir
    /// gönderimi yeniden oynatmasından mı geldi.
    /// </summary>
    public bool LastWasReplayed { get; private set; }

    /// <summary>
    /// Bir göndermeyi <b>sabit bir anahtarla</b> bir kez yapan ortak kural:
    /// tekrar aynı anahtarla gider, aynı yanıt geri gelir; yeniden denemeler
    /// yeni bir anahtar üretmez, böylece kayıt ikilenmez.
    /// </summary>
    protected async Task<T> SendOnceAsync<T>(
        IdempotencyToken token,
        Func<IdempotencyToken, Task<T>> operation)
    {
        // Saved so that retry text shown during this send can be rolled back afterwards.
        string? previous = BusyText;
        try
        {
            // Retries reuse the same token, and the page token stops them when the user leaves the
            // page.
            T result = await IdempotentRetry.RunAsync(
                token, operation,
                onRetrying: (attempt, max) => BusyText = string.Format(Strings.Net_Retrying, attempt, max),
                PageToken);
            // Set only on success; RunAsync resets it first, so a failed run never reports a stale
            // replay.
            LastWasReplayed = token.Replayed;
            return result;
        }
        finally
        {
            // Tek denemelik göndermede el değmez: iş sonrası hazırlanan özet
            // durumu (bayat bir yeniden deneme metni gibi) sessizce düşürmesin.
            if (token.Attempts > 1) BusyText = previous;
        }
    }

    /// <summary>
    /// Ortak yardımcı: yükü her zaman artırır/azaltır (iki komut aynı anda
    /// çalışsa da gösterge doğru kalır), iptali ve beklenmeyen hatayı ortak
    /// yönetir; hata işleyicisine aynı işi yeniden deneme olanağı verilir.
    /// </summary>
    protected async Task<bool> RunAsync(Func<CancellationToken, Task> work, string? busyText = null, string? context = null)
    {
        // Every increment here is matched by the decrement in finally, even on failure or
        // cancellation.
        _busyCount++;
        IsBusy = true;
        LastWasReplayed = false;
        if (busyText is not null) BusyText = busyText;
        CancellationToken pageToken = PageToken;
        try
        {
            await work(pageToken);
            return true;
        }
        catch (OperationCanceledException) when (pageToken.IsCancellationRequested)
        {
            return false;
        }
        catch (ApiException ex) when (ex.Code == "concurrency_conflict")
        {
            // Eşzamanlılık reddi: sessizce yeniden denenmez — kullanıcı hatayı görür,
            // sayfa sunucudaki taze kaydı yeniden çeker; yeniden deneme sunulmaz.
            await OnConcurrencyConflictAsync();
            await Ctx.Errors.HandleAsync(ex, context ?? GetType().Name);
            return false;
        }
        catch (Exception ex)
        {
            // A retry re-enters RunAsync and counts as a new busy unit. Any idempotency token
            // inside work is captured in the closure, so the retry sends the same key.
            await Ctx.Errors.HandleAsync(ex, context ?? GetType().Name,
                retry: () => RunAsync(work, busyText, context));
            return false;
        }
        finally
        {
            // Busy text is cleared only when no other run is still in progress.
            if (--_busyCount == 0)
            {
                IsBusy = false;
                BusyText = null;
            }
        }
    }
}
