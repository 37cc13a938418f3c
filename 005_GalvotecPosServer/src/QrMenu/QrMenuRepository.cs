/*
 * Defines the QR menu storage contract and its EF Core implementation, plus two small adapters:
 * one supplies product thumbnails from image files, the other supplies the table-session signing
 * key from the key store. Each repository call opens its own DI scope, fills in the audit context,
 * and resolves a PosDbContext from that scope. It then hands off to static store helpers
 * (QrMenuStore, QrMenuMetaStore, MenuBoardFeed), or queries the settings table directly. Write
 * calls also pass the current local time, and most pass the operating-system user name as well.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.MenuBoard;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR menü deposunun sözleşmesi. Sonradan eklenen üyeler varsayılan
/// uygulamayla gelir; bunları uygulamayan depolar boş değer döndürür.
/// </summary>
public interface IQrMenuRepository
{
    /// <summary>Ayar kaydı.</summary>
    Task<QrMenuSettingsRecord> GetSettingsAsync(CancellationToken ct);

    /// <summary>Ayarı yazar.</summary>
    Task SaveSettingsAsync(QrMenuSettingsRecord value, CancellationToken ct);

    /// <summary>Tüm ürün sunum kayıtları (id'ye göre sözlük).</summary>
    Task<Dictionary<Guid, QrProductMeta>> GetProductsAsync(CancellationToken ct);

    /// <summary>Tek ürün kaydı.</summary>
    Task<QrProductMeta> GetProductAsync(Guid productId, CancellationToken ct);

    /// <summary>Ürün kaydını yazar.</summary>
    Task SaveProductAsync(Guid productId, QrProductMeta meta, CancellationToken ct);

    /// <summary>Yayın durumu ve geçmişi.</summary>
    Task<QrMenuPublishStateRecord> GetStateAsync(CancellationToken ct);

    /// <summary>Yayın durumunu/geçmişini yazar.</summary>
    Task SaveStateAsync(QrMenuPublishStateRecord value, CancellationToken ct);

    /// <summary>Sipariş çağırma ayarları. Default-imp: yeni, boş kayıt.</summary>
    Task<QrRequestSettingsRecord> GetRequestSettingsAsync(CancellationToken ct)
        => Task.FromResult(new QrRequestSettingsRecord());

    /// <summary>Kategori sunum kayıtları (id'ye göre). Default-imp: boş sözlük.</summary>
    Task<Dictionary<Guid, QrCategoryMeta>> GetCategoriesAsync(CancellationToken ct)
        => Task.FromResult(new Dictionary<Guid, QrCategoryMeta>());

    /// <summary>Tek kategori kaydı. Default-imp: boş kayıt.</summary>
    Task<QrCategoryMeta> GetCategoryAsync(Guid categoryId, CancellationToken ct)
        => Task.FromResult(QrCategoryMeta.Empty);

    /// <summary>Kategori kaydını yazar. Default-imp: hiçbir şey yapmaz.</summary>
    Task SaveCategoryAsync(Guid categoryId, QrCategoryMeta meta, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>Menü panosu besleme anahtarı. Default-imp: kapalı.</summary>
    Task<bool> GetBoardFeedAsync(CancellationToken ct) => Task.FromResult(false);

    /// <summary>İşletme adı. Default-imp.</summary>
    Task<string> GetBusinessNameAsync(CancellationToken ct) => Task.FromResult(string.Empty);
}

/// <summary>Ürün görsellerini <see cref="ProductImages"/> üzerinden okuyan küçük görsel kaynağı.</summary>
public sealed class PosProductImageThumbnails : IQrThumbnailSource
{
    /// <summary>
    /// Passed to ProductImages.Find on every Get. Nothing is cached, so an image replaced on disk
    /// is picked up on the next call.
    /// </summary>
    private readonly string _dataDirectory;

    public PosProductImageThumbnails(string dataDirectory) => this._dataDirectory = dataDirectory;

    public (byte[] Data, string ContentType)? Get(Guid productId)
    {
        var found = ProductImages.Find(_dataDirectory, productId);
        // When Find reports nothing, this returns null. Otherwise it reads the whole file from the
        // path in Item1 into memory on each call and pairs the bytes with the content type in
        // Item2. Any file read error propagates to the caller.
        return found == null ? null : (System.IO.File.ReadAllBytes(found.Value.Item1), found.Value.Item2);
    }
}

/// <summary><see cref="KeyStore"/> anahtarı — masa oturumu imzalama anahtarı için.</summary>
public sealed class KeyStoreTableKeyProvider : IQrTableKeyProvider
{
    private readonly KeyStore _keys;

    public KeyStoreTableKeyProvider(KeyStore keys) => this._keys = keys;

    /// <summary>
    /// Requests 32 bytes under the QR table key name on every call instead of holding the key in a
    /// field.
    /// </summary>
    public byte[] GetKey() => this._keys.GetOrCreate(KeyStore.QrTableKeyName, 32);
}

/// <summary>
/// QR menü depo sözleşmesinin EF hali. Her çağrı kendi DI kapsamında,
/// denetim bağlamı doldurularak çalışır.
/// </summary>
public sealed class DbQrMenuRepository : IQrMenuRepository
{
    /// <summary>
    /// Contexts are never stored on the repository. Each call creates a fresh scope from this
    /// factory and disposes it when the call finishes.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// The source of the local timestamp that every save method hands to the store helpers.
    /// </summary>
    private readonly System.TimeProvider _time;

    public DbQrMenuRepository(IServiceScopeFactory scopes, TimeProvider time)
    {
        this._scopes = scopes;
        this._time = time;
    }

    /// <summary>
    /// The scope is disposed with await using only after work's task completes. For that reason,
    /// work must fully materialise its result; a deferred query returned from here would run
    /// against a disposed context. The audit fields are set before PosDbContext is resolved, and
    /// both come from the same scope.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<PosDbContext, Task<T>> work)
    {
        await using var scope = this._scopes.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<AuditContext>();
        context.UserName = Environment.UserName;
        context.Operation = "QR/server";
        return await work(scope.ServiceProvider.GetRequiredService<PosDbContext>());
    }

    public Task<QrMenuSettingsRecord> GetSettingsAsync(CancellationToken ct) =>
        this.RunAsync(db => QrMenuStore.GetSettingsAsync(db, ct));

    /// <summary>
    /// The save methods return a dummy 0 only to fit RunAsync's generic result. The caller sees a
    /// plain Task.
    /// </summary>
    public Task SaveSettingsAsync(QrMenuSettingsRecord value, CancellationToken ct) =>
        this.RunAsync(async db =>
        {
            await QrMenuStore.SaveSettingsAsync(db, value, this._time.GetLocalNow(), Environment.UserName, ct);
            return 0;
        });

    public Task<Dictionary<Guid, QrProductMeta>> GetProductsAsync(CancellationToken ct) =>
        this.RunAsync(db => QrMenuStore.GetProductsAsync(db, ct));

    public Task<QrProductMeta> GetProductAsync(Guid productId, CancellationToken ct) =>
        this.RunAsync(db => QrMenuStore.GetProductAsync(db, productId, ct));

    public Task SaveProductAsync(Guid productId, QrProductMeta meta, CancellationToken ct) =>
        this.RunAsync(async db =>
        {
            await QrMenuStore.SaveProductAsync(db, productId, meta, this._time.GetLocalNow(), Environment.UserName, ct);
            return 0;
        });

    public Task<QrMenuPublishStateRecord> GetStateAsync(CancellationToken ct) =>
        this.RunAsync(db => QrMenuStore.GetStateAsync(db, ct));

    public Task SaveStateAsync(QrMenuPublishStateRecord value, CancellationToken ct) =>
        this.RunAsync(async db =>
        {
            // Unlike the other writes, the publish state save passes a timestamp but no user name.
            await QrMenuStore.SaveStateAsync(db, value, this._time.GetLocalNow(), ct);
            return 0;
        });

    // --- Çağırma ayarları, kategoriler ---

    public Task<QrRequestSettingsRecord> GetRequestSettingsAsync(CancellationToken ct) =>
        this.RunAsync(db => QrMenuMetaStore.GetRequestSettingsAsync(db, ct));

    /// <summary>
    /// This overrides the interface's default member. Without it, callers would get the empty
    /// dictionary the default returns.
    /// </summary>
    public Task<Dictionary<Guid, QrCategoryMeta>> GetCategoriesAsync(CancellationToken ct) =>
        this.RunAsync(db => QrMenuMetaStore.GetCategoriesAsync(db, ct));

    /// <summary>
    /// This also overrides a default member. The default would always return QrCategoryMeta.Empty
    /// whatever id is asked for.
    /// </summary>
    public Task<QrCategoryMeta> GetCategoryAsync(Guid categoryId, CancellationToken ct) =>
        this.RunAsync(db => QrMenuMetaStore.GetCategoryAsync(db, categoryId, ct));

    public Task SaveCategoryAsync(Guid categoryId, QrCategoryMeta meta, CancellationToken ct) =>
        this.RunAsync(async db =>
        {
            // Category writes follow the same pattern as product writes: local time plus the
            // operating-system user name.
            await QrMenuMetaStore.SaveCategoryAsync(
                db, categoryId, meta, this._time.GetLocalNow(), Environment.UserName, ct);
            return 0;
        });

    // --- Menü panosu beslemesi ve işletme adı ---

    public Task<bool> GetBoardFeedAsync(CancellationToken ct) =>
        this.RunAsync(db => MenuBoardFeed.GetAsync(db, ct));

    /// <summary>
    /// Reads only the RestaurantName column of the first Settings row, with AsNoTracking, so
    /// nothing is kept in the change tracker.
    /// </summary>
    public Task<string> GetBusinessNameAsync(CancellationToken ct) =>
        this.RunAsync(async db =>
        {
            var name = await db.Settings.AsNoTracking().Select(s => s.RestaurantName)
                .FirstOrDefaultAsync(ct);
            // With no Settings row or a null name, this returns an empty string, which is the same
            // result as the interface's default member.
            return name ?? string.Empty;
        });
}
