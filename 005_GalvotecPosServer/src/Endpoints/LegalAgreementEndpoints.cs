/*
 * Exposes two endpoints for legal agreement consent that act as a signed proxy to the Store
 * consent ledger instead of keeping consent locally. The GET route asks
 * StoreConsentClient.PendingAsync for outstanding documents, which turns a missing licence, a
 * missing device key or a network failure into an empty list with a reason. The POST route checks
 * permission and item count, then sends the items through AcceptAsync. It records a local security
 * event only after the Store answers successfully. Both Store calls go through SendAsync, which
 * needs an active licence and a device signing key from ServerLicense.
 */
using System.Net.Http.Json;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Sözleşme / metin onayı (kullanım koşulları, gizlilik, KVKK açık rıza, yazılım lisans sözleşmesi).
/// Onaylar cihaz-imzalı istekle Store'un `POST /api/consents/accept` ucuna yönlenir; bekleyen sözleşmeler de
/// Store'dan gelir. Onay sonrası yerel veritabanına bir güvenlik olayı yazılır. Lisansız/çevrimdışı durumda
/// POS YERELDE onay ALMAZ: boş liste + neden mesajı döner.
/// </summary>
public static class LegalAgreementEndpoints
{
    public static void MapLegalAgreements(this RouteGroupBuilder g)
    {
        // Bekleyen sözleşmeler (lisans/cihaz imzalı GET /status): Store'dan.
        g.MapGet("/agreements", async (ServerLicense license, IHttpClientFactory http, CancellationToken ct) =>
                await new StoreConsentClient(http, license).PendingAsync(ct))
         .WithSummary("Kabul bekleyen sözleşme sürümleri (Store Onay Defteri). Lisanssız ya da çevrimdışıyken boş liste + mesaj.");

        // Sözleşme onayı / açık rıza / yazarkasasız çalışma uyarısı: Store Onay Defterine cihaz imzalı yazılır.
        g.MapPost("/agreements", async (AcceptLegalAgreementsRequest r, ServerLicense license, IHttpClientFactory http,
            OpContextFactory f, PosDbContext db, CancellationToken ct) =>
        {
            // Builds the operation context for the current user; its UserName is later sent to the
            // Store as the actor.
            var o = await f.CreateAsync("license.agreements", false, ct);
            // Consent is tied to the payment permission, so a user who cannot take payments is
            // stopped before any Store call.
            o.Require(Permission.TakePayment);
            // Accepts 1 to 8 items: an empty list, or for example 9 items, fails with
            // validation_failed before anything is sent.
            if (r.Items.Count > 8 || r.Items.Count == 0) throw new DomainException("validation_failed", "Onay kalemi gerekli.");
            // Store and offline failures surface here as DomainException, so no security event is
            // written for a failed acceptance.
            var dto = await new StoreConsentClient(http, license).AcceptAsync(r.Items, o.UserName, ct);
            // The event target is the active licence id, or "-" when no licence is loaded.
            db.AddSecurityEvent("license.agreements", "License", license.Current.License?.LicenseId.ToString() ?? "-");
            await db.SaveChangesAsync(ct);
            return dto;
        }).RequireRateLimiting("auth")
         .WithSummary("Sözleşme onayı / açık rıza / yazarkasasız çalışma uyarısı: Store Onay Defterine cihaz imzalı yazılır.");
    }
}

/// <summary>
/// Store cihaz-imzalı sözleşme istemcisi. POS `/api/consents/*` uçlarını cihaz-istek imzası başlığıyla çağırır.
/// OFFLINE ASLA jenerik 500 VERMEZ: PendingAsync → boş liste + neden; AcceptAsync → nazik istisna mesajı.
/// </summary>
public sealed class StoreConsentClient
{
    /// <summary>
    /// Web defaults give camelCase names on send and case-insensitive matching on read, so the
    /// Store's JSON binds to the private records below.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _http;
    private readonly ServerLicense _license;

    public StoreConsentClient(IHttpClientFactory factory, ServerLicense license)
    {
        _http = factory;
        _license = license;
    }

    /// <summary>
    /// One pending item as the Store returns it; Map copies it field by field into the public DTO.
    /// </summary>
    private sealed record StorePending(string Code, string Title, string Version, string Sha256, string? Url,
        DateTime GraceEndsAt, bool GraceOver, string? AcceptedVersion);
    private sealed record StoreStatus(List<StorePending>? Pending);

    public const string StatusRoute = "/api/consents/status";
    public const string AcceptRoute = "/api/consents/accept";

    /// <summary>Bekleyen sözleşmeler; Store erişilemezse BOŞ liste + neden mesajı (offline = sessiz atlanır).</summary>
    public async Task<LegalAgreementsDto> PendingAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, StatusRoute, null, ct);
            if (!resp.IsSuccessStatusCode)
                return new LegalAgreementsDto(Array.Empty<LegalAgreementDto>(), "Sözleşme durumu şu an alınamadı.");
            var st = await resp.Content.ReadFromJsonAsync<StoreStatus>(Json, ct);
            // A missing or null Pending array maps to an empty list with no message, meaning
            // nothing awaits acceptance.
            return new LegalAgreementsDto(Map(st?.Pending), null);
        }
        catch (DomainException ex)
        {
            // Reached when SendAsync finds no active licence or no signing key; that message
            // becomes the reason shown to the user.
            return new LegalAgreementsDto(Array.Empty<LegalAgreementDto>(), ex.Message);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Network failures and timeouts land here, but the filter excludes caller-requested
            // cancellation, which still propagates.
            return new LegalAgreementsDto(Array.Empty<LegalAgreementDto>(), "İnternet bağlantısı yok; sözleşme durumu daha sonra denetlenecek.");
        }
    }

    /// <summary>Onay/uyarı yaz; Store Onay Defterinin döndürdüğü güncel bekleyen liste.</summary>
    public async Task<LegalAgreementsDto> AcceptAsync(IReadOnlyList<LegalConsentItemDto> items, string actorName, CancellationToken ct)
    {
        // Sürüm/özet istemciden gelmezse yerel metin kaydından alınır; bilinmeyen sonuç Accepted sayılır.
        var body = new
        {
            Items = items.Select(i =>
            {
                // The local text record supplies defaults when the client omits version or hash;
                // if neither has a value, the field is sent as null.
                var rec = Galvotec.Pos.Licensing.Protocol.LegalTexts.Find(i.DocumentCode);
                var clientVersion = i.Version ?? rec?.Version;
                var clientSha = i.Sha256 ?? rec?.Sha256;
                // Rejected, Withdrawn and Acknowledged pass through unchanged; any other outcome,
                // including null, is sent as Accepted.
                return new
                {
                    DocumentCode = i.DocumentCode, Version = clientVersion, ContentSha256 = clientSha,
                    Item = i.Item,
                    Outcome = i.Outcome is "Rejected" or "Withdrawn" or "Acknowledged" ? i.Outcome : "Accepted"
                };
            }).ToList(),
            ActorName = actorName,
            ClientVersion = typeof(StoreConsentClient).Assembly.GetName().Version?.ToString(),
            SourceApp = "kasa"
        };
        HttpResponseMessage resp;
        // Transport failures become store_offline, so callers get a domain error instead of a raw
        // HTTP exception; caller cancellation is not converted.
        try { resp = await SendAsync(HttpMethod.Post, AcceptRoute, body, ct); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new DomainException("store_offline"); }
        // The response is disposed on every exit, including the throw below.
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                string? msg = null;
                try
                {
                    // Tries to read the Store's error body for a readable message; a non-JSON body
                    // leaves msg null.
                    var e = await resp.Content.ReadFromJsonAsync<Galvotec.Pos.Licensing.Protocol.ErrorResponse>(Json, ct);
                    msg = e?.Message;
                }
                catch (System.Text.Json.JsonException) { /* JSON-dışı gövde: durum koduna düş */ }

                // Falls back to the status code; for example, a 403 without a JSON body gives the
                // message "HTTP 403".
                throw new DomainException("store_request_failed", msg ?? $"HTTP {(int)resp.StatusCode}");
            }
            var st = await resp.Content.ReadFromJsonAsync<StoreStatus>(Json, ct);
            // Returns the refreshed pending list from the Store's reply, so documents that were
            // just accepted drop out.
            return new LegalAgreementsDto(Map(st?.Pending), "Onayınız kaydedildi.");
        }
    }

    /// <summary>Tek belge için onay yazar; Store hatasında false döner, asla 500.</summary>
    public async Task<bool> ReportAsync(string documentCode, string actorName, CancellationToken ct)
    {
        // The item is built from the code alone, so version and hash come from the local record
        // and the outcome defaults to Accepted; caller cancellation is not caught.
        try { await AcceptAsync([new LegalConsentItemDto(documentCode)], actorName, ct); return true; }
        catch (DomainException) { return false; }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        // Both checks throw DomainException, which PendingAsync turns into an empty list and
        // AcceptAsync lets propagate.
        var license = _license.Current.License ?? throw new DomainException("store_request_failed", "Bu bilgisayarda etkin lisans yok.");
        var request = _license.CreateSignedDeviceRequest(route) ?? throw new DomainException("store_request_failed", "Cihaz imza anahtarı yok; lisansı çevrim içi yenileyin.");
        // The leading slash is trimmed so the route resolves relative to the named client's base
        // address; for example, "/api/consents/status" becomes "api/consents/status?licenseId="
        // plus the hyphenated GUID in invariant form.
        var httpRequest = new HttpRequestMessage(method, route.TrimStart('/') + "?licenseId=" + license.LicenseId.ToString("D", System.Globalization.CultureInfo.InvariantCulture));
        // The signed request is created for this exact route, so each call carries its own device
        // signature.
        httpRequest.Headers.Add("X-ZALVEVEX-Device-Request",
            Galvotec.Pos.Licensing.Client.LicenseManager.EncodeDeviceRequestHeader(request));
        if (body != null) httpRequest.Content = JsonContent.Create(body, options: Json);
        return await _http.CreateClient("galvotec-store").SendAsync(httpRequest, ct);
    }

    /// <summary>
    /// A null list becomes empty, so callers always receive a list.
    /// </summary>
    private static List<LegalAgreementDto> Map(List<StorePending>? p) => (p ?? []).Select(x =>
        new LegalAgreementDto(x.Code, x.Title, x.Version, x.Sha256, x.Url, x.GraceEndsAt, x.GraceOver, x.AcceptedVersion)).ToList();
}
