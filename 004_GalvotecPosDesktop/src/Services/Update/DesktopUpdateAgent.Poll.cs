using System.Net.Http.Json;
using Galvotec.Pos.Contracts.Update;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Update;

public sealed partial class DesktopUpdateAgent
{
    /// <summary>
    /// Asks the store server for a till package newer than this one; an offer counts only when the
    /// updater verifies its signed manifest. Failures leave the last offer as it was.
    /// </summary>
    private async Task PollOnceAsync(CancellationToken ct)
    {
        _lastPollAt = DateTimeOffset.UtcNow;
        var server = _settings.Current.ServerUrl;
        if (string.IsNullOrWhiteSpace(server)) return;
        try
        {
            using var http = new HttpClient(_handlerFactory(_settings), disposeHandler: true) { BaseAddress = new Uri(server.TrimEnd('/') + "/") };
            var offer = await http.GetFromJsonAsync<UpdateOfferDto>(
                $"{UpdateRoutes.Offer.TrimStart('/')}?component={Uri.EscapeDataString(UpdateStatusDto.PosClientComponent)}&current={Uri.EscapeDataString(_currentVersion)}",
                JsonOptions, ct).ConfigureAwait(false);
            if (offer is { Available: true } && await _trigger.VerifyAsync(offer.Manifest, _currentVersion, ct).ConfigureAwait(false))
            {
                SetOffer(true, offer.Version, offer.Label, offer.Mandatory, ReadyMessage(offer.Label, offer.Mandatory));
            }
            else
            {
                SetOffer(false, null, null, false, null);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or NotSupportedException or UriFormatException)
        {
            _log.LogDebug(ex, "Güncelleme teklifi alınamadı");
        }
    }
}
