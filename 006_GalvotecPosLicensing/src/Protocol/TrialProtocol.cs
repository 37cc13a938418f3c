using System;
using System.Globalization;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>Lokmo Deneme API rotaları</summary>
public static class TrialRoutes
{
    public const string SendOtp = "/api/trial/otp";
    public const string Start = "/api/trial/start";
    public const string SendOtpEmail = "/api/trial/otp/email";
    /// <summary>Başlangıç isteğinin tekrarlarını tek denemeye bağlayan başlık.</summary>
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>Deneme bitince müşterinin tam versiyonu aldığı ödeme sayfası.</summary>
    public const string PurchaseUrlTemplate = "https://shop.example/satin-al?lisans={0}";
    /// <summary>
    /// Invariant culture keeps the Guid formatting independent of the server locale.
    /// </summary>
    public static string PurchaseUrl(Guid licenseId) => string.Format(CultureInfo.InvariantCulture, PurchaseUrlTemplate, licenseId);
}

/// <summary>Telefon numarasına doğrulama kodu (OTP) gönderim isteği.</summary>
public sealed record TrialOtpRequest
{
    public string Phone { get; init; } = "";
    /// <summary>
    /// Nullable so that a missing answer can be told apart from an explicit refusal.
    /// </summary>
    public bool? WhatsAppTransferConsent { get; init; }
}

/// <summary>OTP gönderiminin yanıtı: bekleyen doğrulamanın kimliği ve süreleri.</summary>
public sealed record TrialOtpResponse
{
    public Guid ChallengeId { get; init; }
    public int ExpiresInSeconds { get; init; }
    public int ResendAfterSeconds { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>Bekleyen kodun aynısını e-postayla gönderme isteği.</summary>
public sealed record TrialOtpEmailRequest
{
    public Guid ChallengeId { get; init; }
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
}

/// <summary>E-posta OTP gönderiminin yanıtı; EmailHint maskelenmiş adrestir.</summary>
public sealed record TrialOtpEmailResponse
{
    public bool Sent { get; init; }
    public string? EmailHint { get; init; }
}

/// <summary>Deneme başlatma isteği: doğrulanmış kod, kayıt formu, parmak izi ve onaylanan metinler.</summary>
public sealed record TrialStartRequest
{
    public Guid ChallengeId { get; init; }
    public string Code { get; init; } = "";
    public string FullName { get; init; } = "";
    public string BusinessName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string? Email { get; init; }
    public string? City { get; init; }
    public string? District { get; init; }
    public string? BusinessType { get; init; }
    public bool KvkkAccepted { get; init; }
    public bool CommercialConsent { get; init; }
    public Dictionary<string, string> Fingerprint { get; init; } = new();
    public string? MachineName { get; init; }
    public string? OsVersion { get; init; }
    public string? AppVersion { get; init; }
    public bool IsVirtualMachine { get; init; }
    public string? VmHint { get; init; }
    public bool? AgreementAccepted { get; init; }
    public string? AgreementVersion { get; init; }
    public string? AgreementSha256 { get; init; }
    public string? DpaVersion { get; init; }
    public string? DpaSha256 { get; init; }
    public string? KvkkVersion { get; init; }
    public string? KvkkSha256 { get; init; }
    public string? Channel { get; init; }
    public string? IdempotencyKey { get; init; }
}
