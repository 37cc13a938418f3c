/*
 * Pairs this desktop till with an agent over HTTP and probes whether an agent offers the pairing
 * API. Each call builds a fresh client from the factory, which also supplies a function for
 * checking the certificate fingerprint, and disposes the client when done. Pairing is a two-step
 * exchange of random values and proofs derived from the pairing code. Non-success HTTP replies are
 * turned into PairingResult outcomes by BuildFailureAsync, and exceptions are mapped to
 * Unreachable, Cancelled or Failed.
 */
using System.Net;
using System.Net.Http.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Setup;

public sealed class TerminalPairing : ITerminalPairing
{
    public const string CodesRoute = "/api/v1/devices/pairing-codes";
    public const string StatusRoute = "/api/v1/devices/pair/status";
    public const string StartRoute = "/api/v1/devices/pair/start";
    public const string CompleteRoute = "/api/v1/devices/pair/complete";

    /// <summary>
    /// Yields a new client per call plus a function whose non-null result PairAsync requires to
    /// match the certificate hash the server names.
    /// </summary>
    private readonly Func<(HttpClient Client, Func<string?> Fingerprint)> _clientFactory;

    /// <summary>
    /// The default builds a probe client with a 20-second timeout.
    /// </summary>
    public TerminalPairing() : this(() => PosHttpHandlerFactory.CreateProbe(TimeSpan.FromSeconds(20)))
    {
    }

    public TerminalPairing(Func<(HttpClient, Func<string?>)> clientFactory)
    {
        _clientFactory = clientFactory;
    }

    public async Task<bool?> IsSupportedAsync(string? serverUrl, CancellationToken ct)
    {
        // Only the client is used here, so no fingerprint comparison happens during the probe.
        using var client = _clientFactory().Client;
        try
        {
            // Sends a deliberately empty start request. Any reply other than 404, even a 400,
            // counts as the route existing.
            using var res = await client.PostAsJsonAsync(Uri(serverUrl!, StartRoute),
                new { code = string.Empty, publicKey = string.Empty, fingerprint = string.Empty, deviceName = "probe" }, ct)
                .ConfigureAwait(false);
            return res.StatusCode != HttpStatusCode.NotFound;
        }
        catch (HttpRequestException ex) when (IsUnreachable(ex))
        {
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            // Reached when the request times out rather than when the caller cancels, so the agent
            // is reported unreachable.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Yields the "endpoint present but misbehaving" answer.
            return null;
        }
    }

    public async Task<PairingResult> PairAsync(
        string? serverUrl, string code, string deviceName, CancellationToken ct,
        Func<string, CancellationToken, Task<bool>>? confirmFingerprint = null)
    {
        var (client, fingerprint) = _clientFactory();
        using var _ = client;
        try
        {
            // 1) The till sends its nonce; the server answers with its nonce and certificate.
            var clientNonce = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            using var startRes = await client.PostAsJsonAsync(Uri(serverUrl!, StartRoute), new PairStartRequest(clientNonce), ct).ConfigureAwait(false);
            if (!startRes.IsSuccessStatusCode)
                return await BuildFailureAsync(startRes, ct).ConfigureAwait(false);

            var startBody = await startRes.Content.ReadFromJsonAsync<PairStartResponse>(PosJson.Options, ct).ConfigureAwait(false)
                            ?? throw new InvalidOperationException("Pair start response was empty.");

            // The certificate the server names must be the one this connection saw.
            if (fingerprint() is { } seen && !string.Equals(seen, startBody.CertificateSha256, StringComparison.OrdinalIgnoreCase))
                return new PairingResult(PairingOutcome.FingerprintRejected, serverUrl, Technical: seen);

            // Sertifika kaydedilmeden doğrulanmalı: cevaptaki özlü henüz sistemin güvendiği değil.
            if (confirmFingerprint is not null && !await confirmFingerprint(startBody.CertificateSha256, ct).ConfigureAwait(false))
                return new PairingResult(PairingOutcome.Cancelled, Message: "Kullanıcı özlüyü onaylamadı.");

            // 2) Both sides derive the key from the pairing code; the proofs show each knows it.
            var key = PairingCrypto.DeriveKey(code, startBody.ServerNonce);
            // The proof covers both nonces and the certificate hash, so a proof captured under
            // another certificate or session does not fit this one.
            var proof = PairingCrypto.ClientProof(key, clientNonce, startBody.ServerNonce, startBody.CertificateSha256);
            var completeReq = new PairCompleteRequest(startBody.PairingId, deviceName, DeviceKind.Desktop, proof);
            using var completeRes = await client.PostAsJsonAsync(Uri(serverUrl!, CompleteRoute), completeReq, ct).ConfigureAwait(false);
            if (!completeRes.IsSuccessStatusCode)
                return await BuildFailureAsync(completeRes, ct).ConfigureAwait(false);

            var completeBody = await completeRes.Content.ReadFromJsonAsync<PairCompleteResponse>(PosJson.Options, ct).ConfigureAwait(false)
                               ?? throw new InvalidOperationException("Pair complete response was empty.");

            // The server proof also covers the issued DeviceId. Credentials are returned only if
            // the agent shows it knew the same code.
            if (!PairingCrypto.VerifyServerProof(key, clientNonce, startBody.ServerNonce, startBody.CertificateSha256,
                    completeBody.DeviceId, completeBody.ServerProof))
                return new PairingResult(PairingOutcome.VerifyFailed, serverUrl, Technical: "server proof");

            var creds = new DeviceCredentials(completeBody.DeviceId, completeBody.DeviceSecret, completeBody.DeviceName);
            return new PairingResult(PairingOutcome.Success, serverUrl, CertificateSha256: startBody.CertificateSha256,
                Device: creds);
        }
        catch (HttpRequestException ex) when (IsUnreachable(ex)
                                              || ex.HttpRequestError is HttpRequestError.Unknown)
        {
            return new PairingResult(PairingOutcome.Unreachable, serverUrl, Technical: ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new PairingResult(PairingOutcome.Cancelled);
        }
        catch (TaskCanceledException ex)
        {
            // Timeout vs.; harici iptal yukarıdaki dalda ayrıştırıldı
            return new PairingResult(PairingOutcome.Unreachable, serverUrl, Technical: ex.Message);
        }
        catch (Exception ex)
        {
            // Other exceptions land here, such as an empty start or complete body. The full
            // exception text is kept in Technical.
            return new PairingResult(PairingOutcome.Failed, Technical: ex.ToString());
        }
    }

    // TCP/TLS hatası ile "sertifika yok" (HttpRequestError.Unknown) asgari ayıklamayla ayrışır.
    private static bool IsUnreachable(HttpRequestException ex) => ex.HttpRequestError != HttpRequestError.Unknown;

    /// <summary>
    /// Tries to read a problem body, then chooses the outcome by error code first and HTTP status
    /// second.
    /// </summary>
    private static async Task<PairingResult> BuildFailureAsync(HttpResponseMessage res, CancellationToken ct)
    {
        PosProblemDetails? problem = null;
        try
        {
            // If the body is not JSON, problem stays null and only the status code decides the
            // outcome.
            problem = await res.Content.ReadFromJsonAsync<PosProblemDetails>(PosJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            // gövde problem+json değil — HTTP durumuyla yetinilir
        }

        var remaining = problem?.RemainingAttempts;
        // For a 410 with no problem body this yields "410 " with a trailing space.
        var technical = $"{(int)res.StatusCode} {problem?.Code}";
        // Arms are tried in order. Example: a 401 whose code is unknown but whose Detail is empty
        // skips Refused and becomes CodeInvalid. PairCodeInvalid with RemainingAttempts 0 becomes
        // CodeExpired, while a missing count gives CodeInvalid with a null AttemptsLeft.
        return problem?.Code switch
        {
            PosErrorCodes.ValidationError => new PairingResult(PairingOutcome.Rejected, Technical: technical),
            PosErrorCodes.PairCodeInvalid => remaining is 0
                ? new PairingResult(PairingOutcome.CodeExpired, AttemptsLeft: 0, Technical: technical)
                : new PairingResult(PairingOutcome.CodeInvalid, AttemptsLeft: remaining, Technical: technical),
            PosErrorCodes.TenantNotConsumer => new PairingResult(PairingOutcome.TenantMismatch, Technical: technical),
            { Length: > 0 } when !string.IsNullOrWhiteSpace(problem!.Detail)
                => new PairingResult(PairingOutcome.Refused, Technical: technical, Message: problem.Detail.Trim()),
            _ when res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Gone
                                       or HttpStatusCode.UnprocessableEntity
                => new PairingResult(PairingOutcome.CodeInvalid, AttemptsLeft: remaining, Technical: technical),
            _ when res.StatusCode is HttpStatusCode.Conflict
                => new PairingResult(PairingOutcome.Rejected, Technical: technical),
            _ => new PairingResult(PairingOutcome.Failed, Technical: technical),
        };
    }

    private static Uri Uri(string serverUrl, string route)
        => new(new Uri(serverUrl.TrimEnd('/') + "/"), route.TrimStart('/'));
}
