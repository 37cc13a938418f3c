using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing.Protocol;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Services;
using ErrorCodes = Galvotec.Pos.Core.Common.ErrorCodes;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>
/// The backup recovery kit: the owner's e-mail is verified through the store (a code sent to the
/// address), the verified address and the store's token stay on this machine
/// (<see cref="IntegrationSecrets"/>), and the kit — the backup passphrase on paper — is sent to
/// that address or shown for printing. Both need the current passphrase; a shown kit renews the
/// yearly check.
/// </summary>
public sealed class RecoveryKitService(
    PosDbContext db, IHttpClientFactory http, BackupKeyRing keyRing, IntegrationSecrets secrets,
    TimeProvider time, ILogger<RecoveryKitService> logger)
{
    public const string SettingKey = "backup.recovery";
    private const string EmailSecret = "recovery-email";
    private const string TokenSecret = "recovery-token";
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(365);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record State(string? EmailMasked, DateTimeOffset? EmailVerifiedAt,
        DateTimeOffset? LastKitSentAt, DateTimeOffset? PassphraseVerifiedAt);

    public async Task<RecoveryStatusDto> StatusAsync(CancellationToken ct)
    {
        var s = await LoadAsync(ct);
        var verified = s.EmailVerifiedAt is not null && secrets.Has(EmailSecret);
        var due = s.PassphraseVerifiedAt is not { } at || time.GetUtcNow() - at > CheckEvery;
        var text = !verified
            ? "Yedek parolanızı kaybetmemek için kurtarma e-postası doğrulayıp Kurtarma Kitini gönderin."
            : due ? "Kurtarma Kitinizi yılda bir kez doğrulayın: kiti gösterin veya yeniden gönderin."
            : string.Empty;
        return new RecoveryStatusDto(s.EmailMasked, verified, s.LastKitSentAt, s.PassphraseVerifiedAt, due, text);
    }

    public async Task<RecoveryEmailStartResultDto> StartEmailAsync(string email, CancellationToken ct)
    {
        if (!RecoveryKitContent.IsValidEmail(email))
            throw new DomainException(ErrorCodes.ValidationFailed, "Geçerli bir e-posta adresi girin.");
        var r = await PostAsync<RecoveryEmailStartResponse>(RecoveryKitRoutes.EmailStart,
            new RecoveryEmailStartRequest { Email = RecoveryKitContent.NormalizeEmail(email) }, ct);
        return new RecoveryEmailStartResultDto(r.ChallengeId, r.ExpiresInSeconds,
            r.Message ?? $"{RecoveryKitContent.MaskEmail(email)} adresine doğrulama kodu gönderildi.");
    }

    public async Task<RecoveryStatusDto> VerifyEmailAsync(RecoveryEmailVerifyDto r, CancellationToken ct)
    {
        var email = RecoveryKitContent.NormalizeEmail(r.Email);
        var v = await PostAsync<RecoveryEmailVerifyResponse>(RecoveryKitRoutes.EmailVerify,
            new RecoveryEmailVerifyRequest { ChallengeId = r.ChallengeId, Email = email, Code = r.Code.Trim() }, ct);
        secrets.Set(EmailSecret, email);
        secrets.Set(TokenSecret, v.Token);
        var s = await LoadAsync(ct);
        await SaveAsync(s with { EmailMasked = RecoveryKitContent.MaskEmail(email), EmailVerifiedAt = time.GetUtcNow() }, "system", ct);
        return await StatusAsync(ct);
    }

    /// <summary>Sends the kit to the verified address; <paramref name="passphraseChanged"/> marks a kit sent after a change.</summary>
    public async Task<RecoveryKitEmailResultDto> SendKitAsync(string passphrase, bool passphraseChanged, string userName,
        CancellationToken ct)
    {
        RequirePassphrase(passphrase);
        var email = secrets.Get(EmailSecret);
        var token = secrets.Get(TokenSecret);
        if (email is null || token is null)
            throw new DomainException(ErrorCodes.ValidationFailed, "Önce kurtarma e-postasını doğrulayın.");
        var settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var sent = await PostAsync<RecoveryKitSendResponse>(RecoveryKitRoutes.KitSend, new RecoveryKitSendRequest
        {
            Email = email, Token = token, BusinessName = settings?.RestaurantName ?? string.Empty,
            Passphrase = passphrase, PassphraseChanged = passphraseChanged,
        }, ct);
        var now = time.GetUtcNow();
        var s = await LoadAsync(ct);
        await SaveAsync(s with { LastKitSentAt = sent.Sent ? now : s.LastKitSentAt, PassphraseVerifiedAt = now }, userName, ct);
        return new RecoveryKitEmailResultDto(sent.Sent,
            sent.Sent ? $"Kurtarma Kiti {sent.EmailMasked ?? s.EmailMasked} adresine gönderildi."
                      : "Kurtarma Kiti gönderilemedi; daha sonra yeniden deneyin.",
            sent.EmailMasked ?? s.EmailMasked, now);
    }

    /// <summary>The printable kit; showing it renews the yearly passphrase check.</summary>
    public async Task<RecoveryKitDocumentDto> RevealAsync(string passphrase, string userName, CancellationToken ct)
    {
        RequirePassphrase(passphrase);
        var now = time.GetUtcNow();
        var settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var s = await LoadAsync(ct);
        await SaveAsync(s with { PassphraseVerifiedAt = now }, userName, ct);
        return new RecoveryKitDocumentDto(RecoveryKitContent.Title,
            RecoveryKitContent.Text(settings?.RestaurantName ?? string.Empty, passphrase, now), now);
    }

    /// <summary>After a passphrase change the new kit goes to a verified address; a failure only logs.</summary>
    public async Task TrySendAfterChangeAsync(string passphrase, string userName, CancellationToken ct)
    {
        if (!secrets.Has(EmailSecret) || !secrets.Has(TokenSecret)) return;
        try { await SendKitAsync(passphrase, true, userName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Recovery kit could not be sent after the passphrase change: {Message}", ex.Message);
        }
    }

    private void RequirePassphrase(string passphrase)
    {
        if (!keyRing.Verify(passphrase))
            throw new DomainException(ErrorCodes.BackupPassphraseInvalid);
    }

    private async Task<T> PostAsync<T>(string route, object body, CancellationToken ct)
    {
        var client = http.CreateClient(LicensingSetup.StoreHttpClientName);
        try
        {
            using var res = await client.PostAsJsonAsync(route, body, Json, ct);
            if (!res.IsSuccessStatusCode)
                throw new DomainException(ErrorCodes.RecoveryFailed, $"Mağaza isteği reddetti ({(int)res.StatusCode}).");
            return await res.Content.ReadFromJsonAsync<T>(Json, ct)
                   ?? throw new DomainException(ErrorCodes.RecoveryFailed, "Mağaza yanıtı boş.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
                                       or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new DomainException(ErrorCodes.RecoveryOffline, ex.Message);
        }
    }

    private async Task<State> LoadAsync(CancellationToken ct)
    {
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == SettingKey).Select(x => x.ValueJson).FirstOrDefaultAsync(ct);
        return json is null ? new State(null, null, null, null) : JsonSerializer.Deserialize<State>(json, Json)!;
    }

    private async Task SaveAsync(State state, string by, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(state, Json);
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (row is null) db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, time.GetUtcNow(), by));
        else row.Set(json, time.GetUtcNow(), by);
        await db.SaveChangesAsync(ct);
    }
}
