using System;
using System.Globalization;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>Lokmo Deneme API rotaları</summary>
public static class TrialRoutes
{
    public const string SendOtp = "/api/trial/otp";
    public const string Start = "/api/trial/start";
    public const string SendOtpEmail = "/api/trial/otp/email";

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
