using Microsoft.Extensions.Logging;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.Services.Update;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Oturum açma / kapatma akışının ortak koreografisi.
/// - GİRİŞ: oturum → realtime başlat → ürün menüsünü ve lisans bilgisini
///   arka planda çek → salona geç. Kullanıcı görevlerin bitmesini beklemez.
/// - ÇIKIŞ: realtime durdur → oturumu temizle → girişe dön.
/// </summary>
public sealed class SessionFlow : ISessionFlow
{
    private readonly ISessionContext _session;
    private readonly IMenuService _menu;
    private readonly INavigator _navigator;
    private readonly ILogger<SessionFlow> _log;
    // Lisans durumu (isteğe bağlı).
    private readonly ILicenseState? _license;
    private readonly IPosApi? _api;
    // Güncelleme anımsatıcısı (isteğe bağlı).
    private readonly IUpdateReminder? _reminder;
    private readonly Galvotec.Pos.Desktop.Services.Realtime.IRealtimeService _realtime;

    public SessionFlow(
        ISessionContext session,
        IRealtimeService realtime,
        IMenuService menu,
        INavigator navigator,
        ILogger<SessionFlow> log,
        ILicenseState? license = null,
        IPosApi? api = null,
        IUpdateReminder? reminder = null)
    {
        _reminder = reminder;
        _session = session;
        _realtime = realtime;
        _menu = menu;
        _navigator = navigator;
        _log = log;
        _license = license;
        _api = api;
    }

    /// <inheritdoc />
    public async Task CompleteLoginAsync(LoginResponse response, bool navigate = true)
    {
        _session.SignIn(response);
        _log.LogInformation("Oturum: {Adi} ({Rol})", response.User.Name, response.User.RoleName);

        // Yalnız bağlı değilken başlat.
        var state = _realtime.State;
        // StartAsync is not awaited, so sign-in never waits on the connection; it is started only
        // from Idle, Stopped (never started, or after a logout) or Disconnected, so a second login
        // while a connection is already starting or up does not start another.
        if (state is RealtimeState.Idle or RealtimeState.Stopped or RealtimeState.Disconnected)
            _realtime.StartAsync();

        // Ürün menüsünü arka planda çek.
        _ = SyncMenuLoopAsync();

        // Lisans bilgisini panele bir kez oku (menü isteğinden SONRA başlatılır).
        _ = RefreshLicenseAsync();

        // With navigate false the caller stays on its current screen and the update reminder is
        // not run either.
        if (navigate)
        {
            await _navigator.ToFloorAsync();
            // Girişten sonra güncelleme anımsatıcısını bir kez çalıştır.
            if (_reminder is not null) _ = _reminder.CheckAfterLoginAsync();
        }
    }

    private async Task RefreshLicenseAsync()
    {
        // Both the licence state and the API are optional; without either, licence refresh is
        // skipped entirely.
        if (_license is null || _api is null) return;
        try
        {
            LicenseStatusDto dto = await _api.GetLicenseStatusAsync();
            _license.Update(dto);
            // Success returns here so the server-info fallback below runs only when the licence
            // call threw.
            return;
        }
        catch (Exception ex)
        {
            _log.LogDebug("Lisans özeti alınamadı: {Mesaj}", ex.Message);
        }

        // Lisans özeti alınamadıysa sunucu bilgisindeki lisans özetine düş.
        try
        {
            var info = await _api.GetServerInfoAsync();
            // A server info without a licence summary leaves the licence state unchanged.
            if (info.License is not null) _license.Update(info.License);
        }
        catch (Exception ex)
        {
            _log.LogDebug("Sunucu bilgisi alınamadı: {Mesaj}", ex.Message);
        }
    }

    private async Task SyncMenuLoopAsync()
    {
        try
        {
            await _menu.RefreshAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning("Ürün menüsü alınamadı (boş devam): {Mesaj}", ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task SignOutAsync(string? message = null)
    {
        // Realtime is stopped before the session is cleared, so the connection is not left running
        // under a signed-out session.
        await _realtime.StopAsync();
        _session.SignOut();
        await _navigator.ToLoginAsync(message);
    }
}
