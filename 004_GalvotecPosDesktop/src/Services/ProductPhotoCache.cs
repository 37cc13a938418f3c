/*
 * Fetches product photos through the API, decodes them into frozen bitmaps and memoizes them by
 * product id plus image URL. GetAsync returns a finished image, joins a load already in flight for
 * the same key, or starts a new one. TryGet only peeks at finished results. A semaphore allows at
 * most two downloads at once. Both dictionaries are touched only under one lock, and the finished
 * set is emptied wholesale once it reaches MaxEntries.
 */
using System.IO;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Desktop.Services;

public sealed class ProductPhotoCache : IProductPhotoCache
{
    private IPosApi api;

    private readonly Dictionary<string, System.Windows.Media.ImageSource> done = new Dictionary<string, System.Windows.Media.ImageSource>(StringComparer.Ordinal);

    /// <summary>
    /// Lets concurrent requests for the same key share one download instead of starting duplicates.
    /// </summary>
    private readonly Dictionary<string, Task<System.Windows.Media.ImageSource>> inFlight = new Dictionary<string, Task<System.Windows.Media.ImageSource>>(StringComparer.Ordinal);

    private readonly SemaphoreSlim limit = new SemaphoreSlim(2, 2);

    private readonly object sync = new object();

    private readonly ILogger log;

    /// <summary>
    /// DecodeWidth is read at decode time, so switching the look affects only later decodes; images
    /// already cached keep their old width.
    /// </summary>
    public static int DecodeWidth => LookChoice.IsYeni ? 300 : 128;

    public static int MaxEntries => LookChoice.IsYeni ? 150 : 400;

    public ProductPhotoCache(IPosApi api, ILogger<ProductPhotoCache> log = null)
    {
        this.api = api;
        ILogger logger = log;
        this.log = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Including the URL means a changed image URL misses the old entry. Products without a URL get
    /// no key and are never fetched.
    /// </summary>
    private static string CacheKey(ProductDto product)
    {
        if (!string.IsNullOrWhiteSpace(product.ImageUrl))
        {
            return product.Id.ToString(baa.gaz.VK()) + baa.gaz.TI() + product.ImageUrl;
        }
        return null;
    }

    /// <summary>
    /// Never blocks or starts a load. Null here means either "not loaded yet" or "loaded and
    /// failed".
    /// </summary>
    public System.Windows.Media.ImageSource TryGet(ProductDto product)
    {
        string text = CacheKey(product);
        if (text == null)
        {
            return null;
        }
        lock (sync)
        {
            System.Windows.Media.ImageSource value;
            return done.TryGetValue(text, out value) ? value : null;
        }
    }

    public Task<System.Windows.Media.ImageSource> GetAsync(ProductDto product, CancellationToken ct = default(CancellationToken))
    {
        string text = CacheKey(product);
        if (text == null)
        {
            return Task.FromResult<System.Windows.Media.ImageSource>(null);
        }
        lock (sync)
        {
            System.Windows.Media.ImageSource value;
            if (done.TryGetValue(text, out value))
            {
                return Task.FromResult(value);
            }
            Task<System.Windows.Media.ImageSource> value2;
            if (inFlight.TryGetValue(text, out value2))
            {
                return value2;
            }
            // LoadAsync runs synchronously up to its first pending await while this lock is held;
            // a completion on another thread needs the same lock to remove its key, so that
            // removal always comes after the registration below. The token of the caller that
            // started the load governs the shared task.
            Task<System.Windows.Media.ImageSource> result = LoadAsync(product.Id, text, ct);
            // A task that already finished has run its own removal, which re-enters this lock on
            // the same thread. Registering it now would leave a stale in-flight entry that is
            // never removed.
            if (!result.IsCompleted)
            {
                inFlight[text] = result;
            }
            return result;
        }
    }

    private async Task<System.Windows.Media.ImageSource> LoadAsync(Guid productId, string key, CancellationToken ct)
    {
        System.Windows.Media.ImageSource img = null;
        // Failures are swallowed and yield null, which is stored too, so a failed picture is not
        // retried until the cache is cleared. Cancellation yields null without being stored.
        try
        {
            // A cancellation while waiting for a slot throws before the slot is taken, so the
            // finally below never releases a slot it does not hold.
            await limit.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                byte[] array = await api.GetProductImageAsync(productId, ct).ConfigureAwait(continueOnCapturedContext: false);
                if (array != null && array.Length != 0)
                {
                    img = Decode(array);
                }
            }
            finally
            {
                limit.Release();
            }
        }
        catch (OperationCanceledException)
        {
            lock (sync)
            {
                inFlight.Remove(key);
            }
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogDebug(ex, baa.gaz.Bib(), productId);
        }
        lock (sync)
        {
            inFlight.Remove(key);
            // Eviction clears everything at once: with a limit of 150 and 150 stored entries, the
            // next load empties the set and then adds itself as the only entry.
            if (done.Count >= MaxEntries)
            {
                done.Clear();
            }
            done[key] = img;
        }
        return img;
    }

    public static System.Windows.Media.ImageSource Decode(byte[] bytes)
    {
        try
        {
            using MemoryStream streamSource = new MemoryStream(bytes, writable: false);
            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
            // afterwards is harmless.
            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmapImage.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            bitmapImage.DecodePixelWidth = DecodeWidth;
            bitmapImage.StreamSource = streamSource;
            bitmapImage.EndInit();
            // Freezing makes the bitmap usable from any thread, which is needed because LoadAsync
            // resumes off the UI thread after ConfigureAwait(false).
            bitmapImage.Freeze();
            return bitmapImage;
        }
        catch (Exception ex) when (ex is NotSupportedException || ex is FileFormatException || ex is ArgumentException || ex is InvalidOperationException || ex is IOException)
        {
            return null;
        }
    }
}
