using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Kanal adaptörü sözleşmesi (<see cref="IDeliveryChannel"/>) için sonuç tipi.
/// </summary>
public sealed record ChannelResult
{
    public bool Success { get; init; }

    /// <summary>Atlanan işlem — başarı sayılır.</summary>
    public bool Skipped { get; init; }

    public bool Retryable { get; init; }
    public string? Error { get; init; }
    public int? HttpStatus { get; init; }
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>
    /// Normalize edilmiş hata kodu (bkz. <see cref="ChannelErrorCodes"/>).
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Karşı sistemin başarılı cevapta verdiği iz numarası.
    /// </summary>
    public string? Reference { get; init; }

    /// <summary>
    /// Prefers an explicit code, then derives one from the HTTP status, e.g. 503 gives "http_503";
    /// with neither it falls back to "unknown".
    /// </summary>
    public string FailureCode =>
        ErrorCode ?? (HttpStatus is { } s ? ChannelErrorCodes.Http(s) : ChannelErrorCodes.Unknown);

    public static ChannelResult Ok(string? reference = null) => new() { Success = true, Reference = reference };
    /// <summary>
    /// Success stays true so skipped work is not retried; the reason travels in Error.
    /// </summary>
    public static ChannelResult Skip(string reason) => new() { Success = true, Skipped = true, Error = reason };

    public static ChannelResult Fail(string error, bool retryable, int? httpStatus = null, TimeSpan? retryAfter = null)
        => new() { Success = false, Error = error, Retryable = retryable, HttpStatus = httpStatus, RetryAfter = retryAfter };

    /// <summary>Hatalı kimlik bilgisi/URL — yeniden denenmez.</summary>
    public static ChannelResult ConfigurationFail(string error)
        => new() { Success = false, Error = error, Retryable = false, ErrorCode = ChannelErrorCodes.Config };
}

/// <summary>Normalize hata kodları.</summary>
public static class ChannelErrorCodes
{
    public const string Timeout = "timeout";
    public const string Network = "network";
    public const string Config = "config";
    public const string Auth = "auth";
    public const string ContractPending = "contract_pending";
    public const string Unknown = "unknown";

    /// <summary>
    /// Invariant culture keeps the code stable as "http_" plus plain digits regardless of server
    /// locale.
    /// </summary>
    public static string Http(int status) => "http_" + status.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Bir mağazanın tek kanal üzerindeki kimlik bilgisi ve entegrasyon bağlamı.
/// </summary>
public sealed class ChannelStoreContext
{
    /// <summary>Sağlayıcının mağaza tanımlayıcısı.</summary>
    public required string ChannelStoreId { get; init; }

    /// <summary>Baz URL.</summary>
    public string? BaseUrl { get; init; }

    /// <summary>Sağlayıcının istediği executor/user e-postası.</summary>
    public string? ExecutorEmail { get; init; }

    /// <summary>Kimlik bilgisi anahtar/değer çiftleri.</summary>
    public IReadOnlyDictionary<string, string> Credentials { get; init; } = new Dictionary<string, string>();

    /// <summary>Entegratör adı.</summary>
    public string IntegratorName { get; init; } = "GALVOTEC";

    public string? TenantId { get; init; }
    public string? BranchId { get; init; }

    /// <summary>Yoklama durumu.</summary>
    public ChannelPollState Poll { get; set; }

    /// <summary>
    /// Whitespace-only values count as missing, so a blank credential fails here instead of
    /// reaching the provider.
    /// </summary>
    public string Require(string key)
    {
        if (!Credentials.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
            throw new ChannelConfigurationException($"Kanal kimlik bilgisi eksik: '{key}'.");
        return v;
    }

    /// <summary>
    /// Returns null for both absent and blank keys, so callers need only one check.
    /// </summary>
    public string? Optional(string key)
        => Credentials.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}

/// <summary>
/// Yoklama çevrimleri arası taşınan durum.
/// </summary>
public sealed class ChannelPollState
{
    /// <summary>
    /// Init-only, so the starting point of a poll cycle is fixed once the state is created.
    /// </summary>
    public DateTimeOffset? ChangesSince { get; init; }

    public DateTimeOffset? ChangesQueriedAt { get; set; }

    public string? Warning { get; set; }
}
