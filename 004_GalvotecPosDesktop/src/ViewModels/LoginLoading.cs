using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Giriş ekranının bekleme davranışı: sunucu henüz açılıyorsa (`server_starting`) bunu
/// hata kutusunda göstermek yerine yeniden dener; çok uzarsa bekleme uyarısı metni kullanılır.</summary>
public static class LoginLoading
{
    public const string LoadingUsers = "Kullanıcılar yükleniyor…";
    public const string ServerStarting = "Sunucu hazırlanıyor, birkaç saniye…";
    public const string SlowText =
        "Sunucu 30 saniyedir yanıt vermiyor. Ana kasa bilgisayarının açık olduğundan ve Lokmo sunucusunun çalıştığından emin olun, sonra Tekrar dene'ye dokunun. Sorun sürerse ana kasayı yeniden başlatın.";

    public static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(30);

    /// <summary>`load` "server_starting" ApiException fırlatıyorsa (sunucu henüz hazır değil)
    /// `retryDelay` sonra yeniden dener; her deneme `status`'a yazılır. Başka
    /// herhangi bir istisna (ApiException "server_starting" dışında, ağ hatası vs.) direkt
    /// fırlatılır; gerçek hata sınıflandırması çağıranda kalır.</summary>
    public static async Task<T> WithStartupRetryAsync<T>(
        Func<CancellationToken, Task<T>> load,
        Action<string> status,
        TimeSpan retryDelay,
        CancellationToken ct)
    {
        while (true)
        {
            try
            {
                // Loops with no limit: only cancellation of ct or a different error ends the
                // retries.
                return await load(ct);
            }
            catch (ApiException ex) when (ex.Code == "server_starting")
            {
                // The status text stays on "starting" after a retry succeeds; the caller has to
                // reset it.
                status(ServerStarting);
                // A cancellation during the wait throws OperationCanceledException to the caller,
                // which treats it as an aborted load.
                await Task.Delay(retryDelay, ct);
            }
        }
    }
}
